/*
 * Reads the custom attributes of a given kind that are declared directly on a type, ignoring
 * inherited ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DraleLio.Utils.TypeExtensions
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Returns the first matching attribute found, or null when the type has none of that kind.
        /// </summary>
        public static T GetAttribute<T>(this Type type) where T : Attribute
        {
            return type
                .GetAttributes<T>()
                .FirstOrDefault();
        }

        public static IEnumerable<T> GetAttributes<T>(this Type type) where T : Attribute
        {
            var custAttributes = type.GetTypeInfo().GetCustomAttributes<T>(inherit: false);
            // Results are yielded lazily, one at a time, as the caller iterates.
            if (custAttributes != null)
                foreach (var attribute in custAttributes)
                    yield return attribute;
        }

    }
}
