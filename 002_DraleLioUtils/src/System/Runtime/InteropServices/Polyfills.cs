/*
 * Declares attribute types and one helper under System namespaces, so that code built for a
 * framework without them can still use these annotations. The C# compiler recognizes these
 * attributes by their full name. Each attribute keeps its constructor argument in a read-only
 * property, and only LibraryImportAttribute has settable options. All of them are internal except
 * EnumeratorCancellationAttribute, which is public.
 */
namespace System.Runtime.InteropServices
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class LibraryImportAttribute : Attribute
    {
        public LibraryImportAttribute(string libraryName)
        {
            LibraryName = libraryName;
        }

        public string LibraryName { get; }
        public string EntryPoint { get; set; }
        public StringMarshalling StringMarshalling { get; set; }
        public Type StringMarshallingCustomType { get; set; }
        public bool SetLastError { get; set; }
    }

    /// <summary>
    /// Declared with no members, so only its zero default value can be written without a cast.
    /// </summary>
    internal enum StringMarshalling
    {
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Carries no data, and is only allowed on parameters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    public sealed class EnumeratorCancellationAttribute : Attribute
    {
        public EnumeratorCancellationAttribute() { }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class MaybeNullWhenAttribute : Attribute
    {
        public MaybeNullWhenAttribute(bool returnValue)
        {
            ReturnValue = returnValue;
        }

        public bool ReturnValue { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        public NotNullWhenAttribute(bool returnValue)
        {
            ReturnValue = returnValue;
        }

        public bool ReturnValue { get; }
    }

    /// <summary>
    /// AllowMultiple lets one target name several parameters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false)]
    internal sealed class NotNullIfNotNullAttribute : Attribute
    {
        public NotNullIfNotNullAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class DoesNotReturnIfAttribute : Attribute
    {
        public DoesNotReturnIfAttribute(bool parameterValue)
        {
            ParameterValue = parameterValue;
        }

        public bool ParameterValue { get; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    internal sealed class MemberNotNullAttribute : Attribute
    {
        public MemberNotNullAttribute(string member)
        {
            Members = new[] { member };
        }

        /// <summary>
        /// The single-name constructor above wraps its argument in a one-element array, so Members
        /// is an array whichever constructor is used.
        /// </summary>
        public MemberNotNullAttribute(params string[] members)
        {
            Members = members;
        }

        public string[] Members { get; }
    }
}

namespace System.Threading.Tasks.Sources
{
    internal static class ManualResetValueTaskSourceCoreShared
    {
        /// <summary>
        /// A single static delegate that throws InvalidOperationException whenever it is invoked.
        /// </summary>
        internal static readonly Action<object> s_sentinel = CompletionSentinel;
        private static void CompletionSentinel(object _) => throw new InvalidOperationException();
    }
}
