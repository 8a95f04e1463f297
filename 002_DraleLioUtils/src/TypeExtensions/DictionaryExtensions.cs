/*
 * Adds extension methods that let a plain Dictionary be shared between threads by locking on its
 * non-generic ICollection.SyncRoot, plus helpers for comparing dictionaries, converting to
 * ConcurrentDictionary and building Excel rows. Most read helpers first try the operation without
 * a lock and swallow any exception, then repeat it inside the lock. The ThreadSafe methods that
 * change the dictionary they extend do that change inside the lock. The lock only excludes other
 * code that locks the same SyncRoot, so a writer that skips it is not held off.
 * ToExcelRowsThreadSafe snapshots the entries and hands the copy to ToExcelRows, so the conversion
 * runs without holding the lock.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DraleLio.Utils.TypeExtensions
{
    public static class DictionaryExtensions
    {

        /// <summary>
        /// Returns a snapshot list of the keys, or null rather than an empty list when the
        /// dictionary is null. If the unlocked copy throws, for example because another thread
        /// changed the dictionary during enumeration, the exception is dropped and the copy is
        /// taken again under the lock.
        /// </summary>
        public static IEnumerable<T> KeysThreadSafe<T, U>(this Dictionary<T, U> dic)
        {
            if (dic == null)
            {
                return null;
            }
            try
            {
                // ToList copies the keys, so the caller can enumerate the result while other
                // threads keep writing.
                return dic.Keys.ToList();
            }
            catch
            {
            }
            lock (((ICollection)dic).SyncRoot)
            {
                return dic.Keys.ToList();
            }
        }

        /// <summary>
        /// Same unlocked-then-locked snapshot as KeysThreadSafe, but over the values.
        /// </summary>
        public static IEnumerable<U> ValuesThreadSafe<T, U>(this Dictionary<T, U> dic)
        {
            if (dic == null)
            {
                return null;
            }
            try
            {
                return dic.Values.ToList();
            }
            catch
            {
            }
            lock (((ICollection)dic).SyncRoot)
            {
                return dic.Values.ToList();
            }
        }

        /// <summary>
        /// Uses the dictionary as a set by storing false for each key. A key that is already
        /// present returns early without taking the lock. Because the write uses the indexer, a key
        /// that another thread adds between the check and the lock ends up holding false.
        /// </summary>
        public static void AddKeyThreadSafe<T>(this Dictionary<T, bool> dic, T key)
        {
            if (dic == null || key == null)
            {
                return;
            }
            try
            {
                // An exception from the unlocked check is ignored, and control falls through to
                // the locked write.
                if (dic.ContainsKey(key))
                {
                    return;
                }
            }
            catch
            {
            }
            lock (((ICollection)dic).SyncRoot)
            {
                dic[key] = false;
            }
        }

        /// <summary>
        /// Returns true only when this call inserted the entry. The check is repeated inside the
        /// lock because another thread can add the key after the unlocked check; if two threads add
        /// the same key, one gets true and the other false.
        /// </summary>
        public static bool AddThreadSafe<T, U>(this Dictionary<T, U> dic, T key, U value)
        {
            if (dic == null || key == null)
            {
                return false;
            }
            try
            {
                if (dic.ContainsKey(key))
                {
                    return false;
                }
            }
            catch
            {
            }
            lock (((ICollection)dic).SyncRoot)
            {
                if (dic.ContainsKey(key))
                {
                    return false;
                }
                dic[key] = value;
            }
            return true;
        }

        /// <summary>
        /// Overwrites any existing value unconditionally, so it takes the lock without an unlocked
        /// pre-check.
        /// </summary>
        public static void AddOrUpdateThreadSafe<T, U>(this Dictionary<T, U> dic, T key, U value)
        {
            if (dic == null || key == null)
            {
                return;
            }
            lock (((ICollection)dic).SyncRoot)
            {
                dic[key] = value;
            }
        }

        /// <summary>
        /// value is stored only when the key is absent; otherwise func gets the key and the old
        /// value. For example, (k, old) =&gt; old + 1 with value 1 stores 1, then 2, then 3 on
        /// repeated calls. func runs while the lock is held, so other locked callers wait for it.
        /// </summary>
        public static void AddOrUpdateThreadSafe<T, U>(this Dictionary<T, U> dic, T key, U value, Func<T, U, U> func)
        {
            if (dic == null || key == null)
            {
                return;
            }
            lock (((ICollection)dic).SyncRoot)
            {
                if (dic.TryGetValue(key, out U oldValue))
                {
                    dic[key] = func(key, oldValue);
                }
                else
                {
                    dic[key] = value;
                }
            }
        }

        /// <summary>
        /// Like the overload above, but the added value is built by addFunc, which is called only
        /// when the key is missing.
        /// </summary>
        public static void AddOrUpdateThreadSafe<T, U>(this Dictionary<T, U> dic, T key, Func<U> addFunc, Func<T, U, U> updateFunc)
        {
            if (dic == null || key == null)
            {
                return;
            }
            lock (((ICollection)dic).SyncRoot)
            {
                if (dic.TryGetValue(key, out U oldValue))
                {
                    dic[key] = updateFunc(key, oldValue);
                }
                else
                {
                    dic[key] = addFunc();
                }
            }
        }

        /// <summary>
        /// Returns the stored value if there is one, otherwise stores and returns value. The second
        /// lookup inside the lock makes concurrent callers for the same key all get the one value
        /// that was stored first.
        /// </summary>
        public static U GetOrAddThreadSafe<T, U>(this Dictionary<T, U> dic, T key, U value)
        {
            if (dic == null || key == null)
            {
                return default;
            }
            try
            {
                if (dic.TryGetValue(key, out U ret))
                {
                    return ret;
                }
            }
            catch
            {
            }
            lock (((ICollection)dic).SyncRoot)
            {
                if (dic.TryGetValue(key, out U ret))
                {
                    return ret;
                }
                dic[key] = value;
                return value;
            }
        }

        /// <summary>
        /// func runs only under the lock and after the locked lookup misses. Two threads that both
        /// miss the unlocked lookup therefore call func once between them, and the second one
        /// returns the first one's result.
        /// </summary>
        public static U GetOrAddThreadSafe<T, U>(this Dictionary<T, U> dic, T key, Func<U> func)
        {
            if (dic == null || key == null)
            {
                return default;
            }
            // Declared outside the lock because it is returned after the lock block ends.
            U value = default;
            try
            {
                if (dic.TryGetValue(key, out U ret))
                {
                    return ret;
                }
            }
            catch
            {
            }
            lock (((ICollection)dic).SyncRoot)
            {
                if (dic.TryGetValue(key, out U ret))
                {
                    return ret;
                }
                value = func();
                dic[key] = value;
            }
            return value;
        }

        /// <summary>
        /// With no predicate, this defers to RemoveKeyThreadSafe. With a predicate, it removes the
        /// entry only when the predicate accepts the current value. It returns that value whether
        /// or not it was removed, and default when the key is null or absent.
        /// </summary>
        public static U RemoveThreadSafe<T, U>(this Dictionary<T, U> dic, T key, Func<U, bool> predicate = null)
        {
            if (dic == null)
            {
                return default;
            }
            if (predicate == null)
            {
                return dic.RemoveKeyThreadSafe(key);
            }
            try
            {
                if (key == null || !dic.ContainsKey(key))
                {
                    return default;
                }
            }
            catch
            {
            }
            lock (((ICollection)dic).SyncRoot)
            {
                // The predicate sees the value read inside the lock, so no locked writer can
                // change it between the test and the removal.
                if (dic.TryGetValue(key, out U ret) && predicate(ret))
                {
                    dic.Remove(key);
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the removed value, or default when the key is absent. A stored default value
        /// therefore looks the same as a missing key.
        /// </summary>
        public static U RemoveKeyThreadSafe<T, U>(this Dictionary<T, U> dic, T key)
        {
            if (dic == null || key == null)
            {
                return default;
            }
            try
            {
                if (!dic.ContainsKey(key))
                {
                    return default;
                }
            }
            catch
            {
            }
            lock (((ICollection)dic).SyncRoot)
            {
                if (!dic.TryGetValue(key, out U ret))
                {
                    return default;
                }
                // An exception from Remove is swallowed, and the value read just before is still
                // returned.
                try
                {
                    dic.Remove(key);
                }
                catch
                {
                }
                return ret;
            }
        }

        /// <summary>
        /// For a value-type key, key == null is always false, so only null dictionaries and null
        /// reference keys short-circuit here and in the other helpers.
        /// </summary>
        public static bool ContainsKeyThreadSafe<T, U>(this Dictionary<T, U> dic, T key)
        {
            if (dic == null || key == null)
            {
                return false;
            }
            try
            {
                return dic.ContainsKey(key);
            }
            catch
            {
            }
            lock (((ICollection)dic).SyncRoot)
            {
                return dic.ContainsKey(key);
            }
        }

        /// <summary>
        /// Repeats the lookup under the lock when the unlocked lookup threw. It also repeats it
        /// when the key was found but its value read as null, so a null result has always been
        /// confirmed by a locked read. For value types, val == null is always false.
        /// </summary>
        public static bool ContainsKeyThreadSafe<T, U>(this Dictionary<T, U> dic, T key, out U val)
        {
            val = default;
            if (dic == null || key == null)
            {
                return false;
            }
            bool ret = false;
            bool exException = false;
            try
            {
                ret = dic.TryGetValue(key, out val);
            }
            catch
            {
                exException = true;
            }
            if (exException || (ret && val == null))
            {
                lock (((ICollection)dic).SyncRoot)
                {
                    ret = dic.TryGetValue(key, out val);
                }
            }
            return ret;
        }


        /// <summary>
        /// Returns the same instance when the input is already a Dictionary, so changes made
        /// through the result change the source. Any other IDictionary is copied: the unlocked copy
        /// drops null keys, and the locked fallback copies every entry.
        /// </summary>
        public static Dictionary<T, U> AsDictionaryThreadSafe<T, U>(this IDictionary<T, U> dic)
        {
            if (dic == null)
            {
                return null;
            }

            if (dic is Dictionary<T, U> dicDictionary)
            {
                return dicDictionary;
            }

            try
            {
                // An empty source gives a new empty Dictionary without enumerating it. If Count
                // throws, this check is skipped.
                if (dic.Count == 0)
                {
                    return new Dictionary<T, U>();
                }
            }
            catch
            {
            }

            try
            {
                return dic.Where(kvp => (kvp.Key != null)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
            catch
            {
            }

            lock (((ICollection)dic).SyncRoot)
            {
                return dic.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
        }

        /// <summary>
        /// Returns an independent copy. If reading Count throws, count stays 0 and an empty
        /// dictionary is returned.
        /// </summary>
        public static Dictionary<T, U> CopyThreadSafe<T, U>(this Dictionary<T, U> dic)
        {
            if (dic == null)
            {
                return null;
            }
            var count = 0;
            try
            {
                count = dic.Count;
            }
            catch
            {
            }
            if (count == 0)
            {
                return new Dictionary<T, U>();
            }
            // default(T) is non-null only for non-nullable value-type keys, which can never be
            // null. In that case the copy is taken directly under the lock.
            if (default(T) != null)
            {
                lock (((ICollection)dic).SyncRoot)
                {
                    return dic.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
            }
            KeyValuePair<T, U>[] arrTemp = null;
            try
            {
                // The array has three slots more than the count read above. ICollection.CopyTo
                // throws if the array is too small for the current entries, for example when the
                // count read was 2 and six entries now exist, and that sends control to the locked
                // ToArray.
                arrTemp = new KeyValuePair<T, U>[count + 3];
                ((ICollection)dic).CopyTo(arrTemp, 0);
            }
            catch
            {
                lock (((ICollection)dic).SyncRoot)
                {
                    arrTemp = dic.ToArray();
                }
            }
            if (arrTemp == null)
            {
                return null;
            }
            // In this branch T is nullable, so any slots that CopyTo left unfilled hold a null key
            // and are dropped here. For example, with count 2 the array has five slots, and the
            // three empty ones are filtered out.
            return arrTemp.Where(e => (e.Key != null)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        public static void ClearThreadSafe<T, U>(this Dictionary<T, U> dic)
        {
            if (dic != null)
            {
                lock (((ICollection)dic).SyncRoot)
                {
                    dic.Clear();
                }
            }
        }

        /// <summary>
        /// Takes no lock, so the copy and the clear form one consistent step only when no other
        /// thread uses the dictionary.
        /// </summary>
        public static Dictionary<T, U> CopyAndClear<T, U>(this Dictionary<T, U> dic)
        {
            if (dic == null)
            {
                return null;
            }
            try
            {
                if (dic.Count == 0)
                {
                    return new Dictionary<T, U>();
                }
            }
            catch
            {
            }
            var temp = dic.ToList();
            dic.Clear();
            return temp.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// The copy and the clear happen under one lock, so no locked writer can add an entry
        /// between them and lose it. The result dictionary is built from the list after the lock is
        /// released.
        /// </summary>
        public static Dictionary<T, U> CopyAndClearThreadSafe<T, U>(this Dictionary<T, U> dic)
        {
            if (dic == null)
            {
                return null;
            }
            try
            {
                if (dic.Count == 0)
                {
                    return new Dictionary<T, U>();
                }
            }
            catch
            {
            }
            List<KeyValuePair<T, U>> temp = null;
            lock (((ICollection)dic).SyncRoot)
            {
                temp = dic.ToList();
                dic.Clear();
            }
            return temp.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// A null dictionary or null key returns defaultVal instead of throwing.
        /// </summary>
        public static U GetValueOrDefault<T, U>(this Dictionary<T, U> dic, T key, U defaultVal = default)
        {
            if (dic == null || key == null)
            {
                return defaultVal;
            }
            if (dic.TryGetValue(key, out U ret))
            {
                return ret;
            }
            return defaultVal;
        }

        /// <summary>
        /// A null or empty dictionary returns defaultVal at once. An exception while reading Count
        /// is ignored, and an exception from the unlocked lookup leads to a second lookup under the
        /// lock.
        /// </summary>
        public static U GetValueOrDefaultThreadSafe<T, U>(this Dictionary<T, U> dic, T key, U defaultVal = default)
        {
            try
            {
                if (dic == null || dic.Count == 0 || key == null)
                {
                    return defaultVal;
                }
            }
            catch
            {
            }
            try
            {
                return dic.GetValueOrDefault(key, defaultVal);
            }
            catch
            {
                lock (((ICollection)dic).SyncRoot)
                {
                    return dic.GetValueOrDefault(key, defaultVal);
                }
            }
        }

        /// <summary>
        /// A null dictionary counts as 0, and a failing unlocked read is retried under the lock.
        /// </summary>
        public static int CountThreadSafe<T, U>(this Dictionary<T, U> dic)
        {
            if (dic == null)
            {
                return 0;
            }
            try
            {
                return dic.Count;
            }
            catch
            {
            }
            lock (((ICollection)dic).SyncRoot)
            {
                return dic.Count;
            }
        }

        /// <summary>
        /// Runs caller code that needs several steps to be atomic with respect to the other locked
        /// helpers. There is no null check here, so a null dictionary throws when SyncRoot is read.
        /// </summary>
        public static void ActThreadSafe<T, U>(this Dictionary<T, U> dic, Action<Dictionary<T, U>> action)
        {
            lock (((ICollection)dic).SyncRoot)
            {
                action(dic);
            }
        }
        /// <summary>
        /// Same as ActThreadSafe, but returns the delegate's result after the lock is released.
        /// </summary>
        public static V ProcessThreadSafe<T, U, V>(this Dictionary<T, U> dic, Func<Dictionary<T, U>, V> action)
        {
            lock (((ICollection)dic).SyncRoot)
            {
                return action(dic);
            }
        }

        /// <summary>
        /// Wraps the tolerance in an equality delegate that treats two values as equal when IsDiff
        /// with maxAbsDiffToIgnore returns false, then uses the delegate overload under both locks.
        /// </summary>
        public static bool IsDiffThreadSafe<T, U>(this IDictionary<T, U> d, IDictionary<T, U> dic, double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
        {
            return d.IsDiffThreadSafe(dic, (o1, o2) => (!o1.IsDiff(o2, maxAbsDiffToIgnore)));
        }

        /// <summary>
        /// Holds both SyncRoot locks, d's first, for the whole comparison, so neither dictionary
        /// can change mid-compare under locked writers.
        /// </summary>
        public static bool IsDiffThreadSafe<T, U>(this IDictionary<T, U> d, IDictionary<T, U> dic, Func<U, U, bool> equalityComparer)
        {
            lock (((ICollection)d).SyncRoot)
            {
                lock (((ICollection)dic).SyncRoot)
                {
                    return d.IsDiff(dic, equalityComparer);
                }
            }
        }

        public static bool IsDiff<T, U>(this IDictionary<T, U> d, IDictionary<T, U> dic, double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
        {
            return d.IsDiff<T, U>(dic, (o1, o2) => (!o1.IsDiff(o2, maxAbsDiffToIgnore)));
        }

        /// <summary>
        /// Both null means no difference, and exactly one null means a difference. Once the counts
        /// match, checking that every key of d exists in dic with an equal value is enough, because
        /// equal counts and unique keys make the key sets identical. For example, {a:1,b:2} against
        /// {a:1,c:2} has equal counts, but b is missing from dic, so the result is true.
        /// </summary>
        public static bool IsDiff<T, U>(this IDictionary<T, U> d, IDictionary<T, U> dic, Func<U, U, bool> equalityComparer)
        {
            if (d == null && dic == null)
            {
                return false;
            }
            if (d == null ^ dic == null)
            {
                return true;
            }
            if (d.Count != dic.Count)
            {
                return true;
            }
            foreach (var kvp in d)
            {
                if (!dic.TryGetValue(kvp.Key, out U valDic))
                {
                    return true;
                }
                if (!equalityComparer(kvp.Value, valDic))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the key only when its current value equals value. The ICollection of
        /// KeyValuePair Remove on ConcurrentDictionary compares and removes in one step. That call
        /// is tried three times, and after the third failure the method falls back to read, compare
        /// and remove.
        /// </summary>
        public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (key == null || dictionary == null)
            {
                return false;
            }
            var kvp = new KeyValuePair<TKey, TValue>(key, value);
            try
            {
                return ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(kvp);
            }
            catch
            {
                try
                {
                    return ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(kvp);
                }
                catch
                {
                    try
                    {
                        return ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(kvp);
                    }
                    catch
                    {
                        // existingValue?.Equals(value) ?? value == null matches a null stored
                        // value only against a null argument. Otherwise it uses the stored value's
                        // Equals.
                        if (!dictionary.TryGetValue(key, out var existingValue) || !(existingValue?.Equals(value) ?? value == null))
                        {
                            return false;
                        }
                        if (!dictionary.TryRemove(key, out existingValue))
                        {
                            return false;
                        }
                        // The value actually removed may differ from the one read just before if
                        // another thread changed it. In that case it is put back with TryAdd and
                        // false is returned.
                        if (existingValue?.Equals(value) ?? value == null)
                        {
                            return true;
                        }
                        dictionary.TryAdd(key, existingValue);
                        return false;
                    }
                }
            }
        }

        // Also, special function which supports recursive nesting down to 2 levels down (3 levels up) of objects deep.  If more levels of nesting are required, more complexity is required to managed, so it is not built in
        public static object[][] ToExcelRows(this IDictionary d, Func<string, object> stringChecker)
        {
            if (d == null)
            {
                return null;
            }
            // One row per entry, in the dictionary's key order. rowIdx starts at -1 so the first
            // increment makes it 0.
            var ret = new object[d.Count][];
            int rowIdx = -1;
            foreach (var key in d.Keys)
            {
                rowIdx++;
                var val = d[key];
                var keyType = key.GetType();
                var valType = val?.GetType();
                // When neither key nor value is an array, the row is exactly two cells.
                if (!keyType.IsArray && (valType == null || !valType.IsArray))
                {
                    // Normal 2 element rows where multi element arrays for key or value is not supported
                    ret[rowIdx] = new object[] { key.ToExcelVal(stringChecker), val.ToExcelVal(stringChecker) };
                    continue;
                }
                object[] retKeyElem = null;
                var keyHeaderVals = key.ToExcelVals(stringChecker, false);
                // The type tests run from the deepest shape to the flattest because array
                // covariance also lets an object[][][] match object[][] and object[]. Reordering
                // them would take a whole nested block as a single row.
                if (keyHeaderVals is object[][][] keyHeaderValsOVVE)
                {
                    // Only the first row of the first block is used, and any further rows or
                    // blocks are dropped.
                    retKeyElem = keyHeaderValsOVVE.FirstOrDefault()?.FirstOrDefault();
                }
                else if (keyHeaderVals is object[][] keyHeaderValsOVE)
                {
                    retKeyElem = keyHeaderValsOVE.FirstOrDefault();
                }
                else if (keyHeaderVals is object[] keyHeaderValsOE)
                {
                    retKeyElem = keyHeaderValsOE;
                }
                else if (keyHeaderVals is object[,] keyHeaderValsO2 /* TO EXCEL STANDARDS SHOULD NEVER RETURN THIS, BUT JUST IN CASE */)
                {
                    // Copies only row 0 of the two-dimensional result.
                    var numVals = keyHeaderValsO2?.NumColumns() ?? 0;
                    retKeyElem = new object[numVals];
                    for (int i = 0; i < numVals; ++i)
                    {
                        retKeyElem[i] = keyHeaderValsO2[0, i];
                    }
                }
                else
                {
                    // A single value beside an array value keeps its own cell.
                    retKeyElem = new[] { key.ToExcelVal(stringChecker) };
                }
                // An empty result, where FirstOrDefault gave null, becomes zero cells so that
                // Concat below does not throw.
                if (retKeyElem == null)
                {
                    retKeyElem = new object[0];
                }

                object[] retValElem = null;
                var valHeaderVals = val.ToExcelVals(stringChecker, false);
                if (valHeaderVals is object[][][] valHeaderValsOVVE)
                {
                    retValElem = valHeaderValsOVVE.FirstOrDefault()?.FirstOrDefault();
                }
                else if (valHeaderVals is object[][] valHeaderValsOVE)
                {
                    retValElem = valHeaderValsOVE.FirstOrDefault();
                }
                else if (valHeaderVals is object[] valHeaderValsOE)
                {
                    retValElem = valHeaderValsOE;
                }
                else if (valHeaderVals is object[,] valHeaderValsO2 /* TO EXCEL STANDARDS SHOULD NEVER RETURN THIS, BUT JUST IN CASE */)
                {
                    var numVals = valHeaderValsO2?.NumColumns() ?? 0;
                    retValElem = new object[numVals];
                    for (int i = 0; i < numVals; ++i)
                    {
                        retValElem[i] = valHeaderValsO2[0, i];
                    }
                }
                else
                {
                    retValElem = new[] { val.ToExcelVal(stringChecker) };
                }
                if (retValElem == null)
                {
                    retValElem = new object[0];
                }

                // Rows can differ in width. For example, if the key contributes one cell and the
                // value three, the row is four cells wide.
                ret[rowIdx] = retKeyElem.Concat(retValElem).ToArray();
            }
            return ret;
        }


        // Also, special function which supports recursive nesting down to 2 levels down (3 levels up) of objects deep.  If more levels of nesting are required, more complexity is required to managed, so it is not built in
        public static object[][] ToExcelRowsThreadSafe(this IDictionary d, Func<string, object> stringChecker)
        {
            // Returns an empty jagged array, not null, when the dictionary has no entries.
            if (d == null)
            {
                return null;
            }
            var count = 0;
            try
            {
                count = d.Count;
            }
            catch
            {
                lock (d.SyncRoot)
                {
                    count = d.Count;
                }
            }
            if (count == 0)
            {
                return new object[0][];
            }
            // Entries are copied into a private dictionary, sized to the count read above, so
            // ToExcelRows enumerates a copy that no other thread changes. The unlocked pass skips
            // null keys.
            var dicTempNoLock = new Dictionary<object, object>(count);
            try
            {
                foreach (var key in d.Keys)
                {
                    if (key != null)
                    {
                        dicTempNoLock[key] = d[key];
                    }
                }
            }
            catch
            {
                // Entries from a failed partial pass are discarded before the full copy is taken
                // again under d.SyncRoot.
                dicTempNoLock.Clear();
                lock (d.SyncRoot)
                {
                    foreach (var key in d.Keys)
                    {
                        dicTempNoLock[key] = d[key];
                    }
                }
            }
            return dicTempNoLock.ToExcelRows(stringChecker);
        }

        /// <summary>
        /// Builds a new ConcurrentDictionary with the source's entries. A concurrency of zero or
        /// less becomes Environment.ProcessorCount, for example 8 on an eight-processor machine.
        /// The initial capacity is the source count.
        /// </summary>
        public static ConcurrentDictionary<T, U> ToConcurrentDictionaryThreadSafe<T, U>(this IDictionary<T, U> startDic, int concurrency = 0)
        {
            if (startDic == null)
            {
                return null;
            }

            if (concurrency <= 0)
            {
                concurrency = Environment.ProcessorCount;
            }
            

            var outputCnt = startDic?.Count() ?? 0;

            ConcurrentDictionary<T, U> outputDic = new ConcurrentDictionary<T, U>(concurrency, outputCnt);
            if (outputCnt == 0)
            {
                return outputDic;
            }

            try
            {
                foreach (var kvp in startDic)
                {
                    // TryAdd skips a key already present instead of throwing.
                    outputDic.TryAdd(kvp.Key, kvp.Value);
                }
            }
            catch
            {
                // After a failed unlocked copy, the partial result is cleared and the source is
                // copied again while holding its SyncRoot.
                outputDic.Clear();
                lock (((ICollection)startDic).SyncRoot)
                {
                    foreach (var kvp in startDic)
                    {
                        outputDic.TryAdd(kvp.Key, kvp.Value);
                    }
                }
            }

            return outputDic;
        }

    }
}
