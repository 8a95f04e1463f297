using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DraleLio.Utils.TypeExtensions;

/// <summary>
/// Helpers that snapshot a sequence before working on it, so that another thread changing the
/// source does not break the loop partway through.
/// </summary>
public static class EnumerableExtensions
{
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        if (items is null) { return; }

        // The retry loop always exits after its first pass. Success or failure, it breaks, so
        // ToListSafe runs at most once here and its own retries do the real work.
        List<T> tmpList = null;
        int maxRetries = 10;
        for (int retry = 0; retry < maxRetries; retry++)
        {
            try
            {
                tmpList = items.ToListSafe();
            }
            catch
            {
                break;
            }
            break;
        }
        // This runs only when ToListSafe threw. Count() and the enumeration that follows can throw
        // the same way, and that exception is not caught here.
        if (tmpList is null)
        {
            tmpList = new List<T>(items.Count());
            foreach (var item in items)
            {
                tmpList.Add(item);
            }
        }
        // The action runs over the snapshot. Items added to the source while it runs are not
        // visited, and removed ones still are.
        foreach (T item in tmpList)
        {
            action.Invoke(item);
        }
    }

    /// <summary>
    /// Throws an exception if this is not a perfect 2D matrix.
    /// </summary>
    /// <remarks>
    /// If the source is a jagged array, there will be default(T) values in
    /// any rows that do not meet the expected length (ie are shorter than the
    /// first row in the array.
    /// </remarks>
    public static void CopyTo<T>(this IEnumerable<IEnumerable<T>> source,
        T[,] target, Func<T, T> checkAndReplace = null)
    {
        if (source is null || target is null) { return; }
        List<IEnumerable<T>> tmpList = null;
        int maxRetries = 10;
        for (int retry = 0; retry < maxRetries; retry++)
        {
            try
            {
                tmpList = source.ToListSafe();
            }
            catch
            {
                break;
            }
            break;
        }
        if (tmpList is null)
        {
            tmpList = new List<IEnumerable<T>>(source.Count());
            foreach (var item in source)
            {
                tmpList.Add(item);
            }
        }

        // Rows are written from index 0 and the row counter rises even for null rows. A null row
        // therefore leaves its target row untouched rather than shifting later rows up.
        int numCols = target.NumColumns();
        int rowCount = -1;
        if (checkAndReplace is null)
        {
            foreach (IEnumerable<T> row in tmpList)
            {
                rowCount++;
                if (row is null) { continue; }
                // loopMax is never read. A row longer than the target's column count throws
                // IndexOutOfRangeException on the assignment below, and so does a row count above
                // the target's row count.
                int loopMax = Math.Min(row.Count(), numCols);
                int colOfTheRow = -1;
                foreach (T val in row)
                {
                    colOfTheRow++;
                    target[rowCount, colOfTheRow] = val;
                }
            }
        }
        else
        {
            foreach (IEnumerable<T> row in tmpList)
            {
                rowCount++;
                // numRowCols is not read either. A row longer than numCols still throws on the
                // target index.
                int numRowCols = row is null ? 0 : row.Count();
                int col = 0;
                if (row != null)
                {
                    foreach (T val in row)
                    {
                        T toAdd = checkAndReplace.Invoke(val);
                        target[rowCount, col] = toAdd;
                        col++;
                    }
                }
                // Short and null rows are padded to numCols with checkAndReplace(default(T)). This
                // keeps the padding in step with the replacement rule, for example turning nulls
                // into empty strings. Without a replacer, the padding stays default(T).
                while (col < numCols)
                {
                    T toAdd = checkAndReplace.Invoke(default(T));
                    target[rowCount, col] = toAdd;
                    col++;
                }
            }
        }
    }

    public static T[,] To2DArray<T>(this IEnumerable<IEnumerable<T>> jaggedArray, Func<T, T> checkAndReplace = null)
    {
        if (jaggedArray is null) { return null; }
        List<IEnumerable<T>> tmpList = null;
        int maxRetries = 10;
        for (int retry = 0; retry < maxRetries; retry++)
        {
            try
            {
                tmpList = jaggedArray.ToListSafe();
            }
            catch
            {
                break;
            }
            break;
        }
        if (tmpList is null)
        {
            tmpList = new List<IEnumerable<T>>(jaggedArray.Count());
            foreach (var item in jaggedArray)
            {
                tmpList.Add(item);
            }
        }

        // Rows are counted from the snapshot. A source that changes after this point cannot make
        // the array too small.
        int numRows = tmpList.Count();

        if (numRows == 0) { return new T[0, 0]; }
        // This finds the longest row, and ties keep the earlier one. For rows of lengths 2, 5 and
        // 5, the first 5-long row is kept, so the result is 3 x 5.
        IEnumerable<T> maxRow = tmpList.Aggregate((currMax, row) =>
        {
            // A null row counts as length 0, so a set of rows that are all null gives a 0-column
            // array.
            if ((row is null ? 0 : row.Count()) <= (currMax is null ? 0 : currMax.Count()))
            {
                return currMax;
            }
            return row;
        });
        int numColumns = maxRow is null ? 0 : maxRow.Count();
        T[,] toRet = new T[numRows, numColumns];
        // The target is sized from the longest row, so no row can overflow it. CopyTo only pads
        // the shorter rows.
        tmpList.CopyTo(toRet, checkAndReplace);
        return toRet;
    }

    /// <summary>
    /// This is an iterator, so nothing runs, not even the null check or the snapshot, until the
    /// result is enumerated.
    /// </summary>
    public static IEnumerable<T> DistinctByRL<T, U>(this IEnumerable<T> items, Func<T, U> keyFunc)
    {
        if (items is null) { yield break; }
        // This also guarentees no concurrent modification of items
        // while enumerating below.
        HashSet<U> seen = new HashSet<U>();

        List<T> tmpList = null;
        int maxRetries = 10;
        for (int retry = 0; retry < maxRetries; retry++)
        {
            try
            {
                tmpList = items.ToListSafe();
            }
            catch
            {
                break;
            }
            break;
        }
        if (tmpList is null)
        {
            tmpList = new List<T>(items.Count());
            foreach (var item in items)
            {
                tmpList.Add(item);
            }
        }

        foreach (var item in tmpList)
        {
            // The first item for each key wins. Later items with an equal key, under the default
            // equality of U, are dropped. A null key is allowed and counts as one key.
            if (seen.Add(keyFunc(item)))
            {
                yield return item;
            }
        }
    }

    public static ConcurrentDictionary<T,U> ToConcurrentDictionary<I,T,U>(this IEnumerable<I> items,
        Func<I,T> keyFunc, Func<I,U> valueFunc, DicDupeHandling dupeHandling = DicDupeHandling.Throw,
        int concurrency = 0, bool ignoreNullKeys = false)
    {
        if (items is null) { return null; }
        // Zero or a negative value means one lock level per processor.
        if (concurrency <= 0) { concurrency = Environment.ProcessorCount; }
        // Count() enumerates items once here just to size the dictionary, and GetEnumerator below
        // enumerates it again. A sequence that can only be read once ends up empty.
        ConcurrentDictionary<T,U> toRet = new
            ConcurrentDictionary<T,U>(concurrency, capacity: items?.Count() ?? 0);
        using (var enu = items.GetEnumerator())
        {
            while (enu.MoveNext())
            {
                I item = enu.Current;
                T key = keyFunc(item);
                if (key is null)
                {
                    if (!ignoreNullKeys)
                    {
                        throw new Exception("Key cannot be null");
                    }
                    continue;
                }
                // The update delegate runs only when the key already exists, so Throw fails on the
                // second item with the same key. KeepFirst returns the stored value. Any other
                // setting keeps the last value.
                toRet.AddOrUpdate(key, valueFunc(item), (k,v) =>
                {
                    if (dupeHandling == DicDupeHandling.Throw)
                    {
                        throw new Exception("Duplicate key added");
                    }
                    if (dupeHandling == DicDupeHandling.KeepFirst)
                    {
                        return v;
                    }
                    else
                    {
                        return valueFunc(item);
                    }
                });
            }
        }
        return toRet;
    }

    /// <summary>
    /// Turns data exported from Excel into a tagName/value dictionary
    /// </summary>
    /// <param name="rows">
    /// Each item is the array of object values from a row in the RtData
    /// Excel worksheet. The value at index 0 should contain the tagName
    /// and the one at index 1 should contain the value for that tag.
    /// This structure is used instead of KeyValuePair because type is
    /// object and null is an object, so would give weird results for rows
    /// with null tagNames or null value objects.
    /// </param>
    /// <param name="valsAsStrings">
    /// When true, all values are returned as strings.
    /// When false, the values are returned as they are.
    /// </param>
    public static Dictionary<string,object> ToTagValuesDic(this IEnumerable<object[]> rows,
        bool valsAsStrings = false)
    {
        if (rows is null) { return null; }
        // Rows that are null or empty, and rows with a null tag at index 0, are dropped before the
        // duplicate check. For tags that repeat, the first row's value wins because ToString text
        // is compared.
        return rows.Where(r => (r?.Length ?? 0) > 0 && r[0] is not null)
            .DistinctByRL(r => r[0].ToString()) // Takes the first of dupes
            .ToDictionary(r => r[0].ToString(), r =>
            {
                // A row of length 1 maps its tag to null. With valsAsStrings set, a null value
                // stays null rather than becoming an empty string.
                return r.Length != 1 ? valsAsStrings ? r[1]?.ToString() : r[1] : null;
            });
    }

    #region Repeat

    public static T[] Repeat<T>(this T c, int numResults)
    {
        // A negative count is taken as its absolute value, so -3 gives three copies. int.MinValue
        // cannot be negated and stays negative, so the array allocation throws.
        if (numResults < 0) { numResults = -numResults; }
        var toRet = new T[numResults];
        for (int i = 0; i < numResults; i++)
        {
            toRet[i] = c;
        }
        return toRet;
    }

    #endregion Repeat

    /// <summary>
    /// This yields the permutations of the input's order, always as new arrays, except for the
    /// optional first item, which is the snapshot list itself.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> GetPermutations<T>
        (this IEnumerable<T> input, bool includeInputInOutput = false)
    {
        if (input == null)
        {
            // A null input yields a single null element rather than an empty sequence.
            yield return null;
            yield break;
        }
        var inputList = input.ToListSafe();
        var len = inputList.Count;

        // Zero or one item has only the identity permutation. That permutation is yielded as the
        // input, or as an empty list when the input is not to be included.
        if (len < 2)
        {
            yield return includeInputInOutput ? inputList : new List<T>();
            yield break;
        }

        if (includeInputInOutput)
        {
            yield return inputList;
        }
        var indexes = Enumerable.Range(0, len).ToArray();

        var increase = 0;

        // The loop ends once the index array reaches the end state the steps below produce. Each
        // pass emits one permutation other than the starting order, so there are len! - 1 yields,
        // plus the input when it is requested.
        while (increase != len - 1)
        {
            if (increase == 0)
            {
                // The fast case swaps the first two indexes, then scans right to find how far the
                // prefix is in descending order.
                Swap(indexes, increase, increase + 1);

                for (increase = increase + 1; increase < indexes.Length - 1; increase++)
                {
                    if (indexes[increase] <= indexes[increase + 1])
                    {
                        break;
                    }
                }
            }
            else
            {
                // The element just past the prefix is swapped with the value in the prefix chosen
                // below. Then the prefix is reversed and the scan restarts from 0.
                if (indexes[increase + 1] > indexes[0])
                {
                    Swap(indexes, increase + 1, 0);
                }
                else
                {
                    var left = 0;
                    var right = increase;
                    var guessIndex = (left + right) / 2;
                    var tst = indexes[increase + 1];
                    // This is a binary search on the descending prefix for the position where the
                    // value at increase+1 fits between neighbours. guessIndex - 1 relies on that
                    // position never being 0.
                    while (indexes[guessIndex] >= tst || indexes[guessIndex - 1] <= tst)
                    {
                        if (indexes[guessIndex] < tst)
                        {
                            right = guessIndex - 1;
                        }
                        else
                        {
                            left = guessIndex + 1;
                        }
                        guessIndex = (left + right) / 2;
                    }
                    Swap(indexes, increase + 1, guessIndex);
                }
                for (var i = 0; i <= increase / 2; i++)
                {
                    Swap(indexes, i, increase - i);
                }

                increase = 0;
            }

            // A fresh array is built for each result, so callers may keep or change a yielded
            // permutation without affecting later ones.
            var p = new T[len];
            for (var i = 0; i < len; i++)
            {
                p[i] = inputList[indexes[i]];
            }
            yield return p;
        }
    }

    private static void Swap(int[] indexes, int p, int q)
    {
        var tmp = indexes[p];
        indexes[p] = indexes[q];
        indexes[q] = tmp;
    }

    /// <summary>
    /// Returns the product of all the numbers, or 0 when the sequence is null
    /// or holds a zero (zeros are skipped when ignoreZeros is true).
    /// </summary>
    public static int Product(this IEnumerable<int> ints, bool ignoreZeros = false)
    {
        var arr = ignoreZeros ? ints?.Where(i => i != 0).ToArray() : ints?.ToArray();
        // Products over int wrap silently on overflow. For example, 50000 * 50000 gives a negative
        // value, not an exception.
        if (arr is null || arr.Any(i => i == 0)) { return 0; }
        int toRet = 1;
        foreach (var i in arr) { toRet *= i; }
        return toRet;
    }

    /// <summary>
    /// Determines if two enumerables of IEnumerable are the same as arrays,
    /// just like how it compares a 2D array to a jagged array.
    /// </summary>
    /// <param name="maxAbsDiffToIgnore">
    /// This works on doubles as if it were computed at full precision
    /// (which is insane), so there are tiny differences that can accumulate
    /// and such and even max(double) is giving differences like 1E-20 that
    /// then show up as different doubles. So this allows the method to ignore
    /// those super tiny differences and not call the arrays
    /// not equal.
    /// </param>
    public static bool IsDiff<T>(this IEnumerable<T[][]> arrays1,
        IEnumerable<T[][]> arrays2, double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
    {
        // Two nulls count as equal, and exactly one null counts as different. Otherwise the
        // comparison is passed on to ArrayExtensions on snapshot arrays.
        if (arrays1 is null && arrays2 is null) { return false; }
        if (arrays1 is null ^ arrays2 is null) { return true; }
        return ArrayExtensions.IsDiff<T>(arrays1.ToArraySafe(), arrays2.ToArraySafe(), maxAbsDiffToIgnore);
    }

    /// <summary>
    /// Determines if two enumerables of IEnumerable are the same as arrays,
    /// just like how it compares a 2D array to a jagged array.
    /// </summary>
    /// <param name="maxAbsDiffToIgnore">
    /// This works on doubles as if it were computed at full precision
    /// (which is insane), so there are tiny differences that can accumulate
    /// and such and even max(double) is giving differences like 1E-20 that
    /// then show up as different doubles. So this allows the method to ignore
    /// those super tiny differences and not call the arrays
    /// not equal.
    /// </param>
    public static bool IsDiff<T>(this IEnumerable<T[]> arrays1,
        IEnumerable<T[]> arrays2, double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
    {
        if (arrays1 is null && arrays2 is null) { return false; }
        if (arrays1 is null ^ arrays2 is null) { return true; }
        return ArrayExtensions.IsDiff<T>(arrays1.ToArraySafe(), arrays2.ToArraySafe(), maxAbsDiffToIgnore);
    }

    /// <summary>
    /// Determines if two enumerables of IEnumerable are the same as arrays,
    /// just like how it compares a 2D array to a jagged array.
    /// </summary>
    /// <param name="maxAbsDiffToIgnore">
    /// This works on doubles as if it were computed at full precision
    /// (which is insane), so there are tiny differences that can accumulate
    /// and such and even max(double) is giving differences like 1E-20 that
    /// then show up as different doubles. So this allows the method to ignore
    /// those super tiny differences and not call the arrays
    /// not equal.
    /// </param>
    public static bool IsDiff<T>(this IEnumerable<T> arrays1,
        IEnumerable<T> arrays2, double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
    {
        if (arrays1 is null && arrays2 is null) { return false; }
        if (arrays1 is null ^ arrays2 is null) { return true; }
        return ArrayExtensions.IsDiff<T>(arrays1.ToArraySafe(), arrays2.ToArraySafe(), maxAbsDiffToIgnore);
    }

    /// <summary>
    /// Because Enumerable can end up being modified by another thread,
    /// even when it is cast or created originally to be a complex interface
    /// or even an array, this catches the exceptions thrown when that happens.
    /// </summary>
    public static T[] ToArraySafe<T>(this IEnumerable<T> enumerable)
    {
        if (enumerable is null) { return null; }
        // An array comes back as the same instance, not a copy, so callers share it with whoever
        // else holds it.
        if (enumerable is T[] arr) { return arr; }
        Exception ThrownException = null;
        const int MAX_RETRIES = 10;
        int currCnt;
        // Each try takes a fresh snapshot after a failure, up to 10 times, in the hope that the
        // concurrent writer has finished. If all 10 fail, the first failing ToArray exception from
        // the last try is rethrown.
        for (currCnt = 0; currCnt < MAX_RETRIES; currCnt++)
        {
            try
            {
                return enumerable.ToArray();
            }
            catch (Exception ex)
            {
                ThrownException = ex;
                try
                {
                    return enumerable.ToListSafe().ToArray();
                }
                catch
                {
                    try
                    {
                        List<T> list = new List<T>(enumerable.Count());
                        foreach (var item in enumerable) { list.Add(item); }
                        return list.ToArray();
                    }
                    catch
                    {
                        // Need to catch in case not changed to a list yet
                        // so it tries multiple times until they've converged.
                    }
                }
                continue;
            }
        }
        if (ThrownException is not null) { throw ThrownException; }
        // Reached only if MAX_RETRIES is 0, because every try either returns or records an
        // exception.
        return enumerable.ToArray();
    }

    /// <summary>
    /// Because Enumerable can end up being modified by another thread,
    /// even when it is cast or created originally to be a complex interface
    /// or even an array, this catches the exceptions thrown when that happens.
    /// </summary>
    public static List<T> ToListSafe<T>(this IEnumerable<T> enumerable)
    {
        if (enumerable is null) { return null; }
        // A List is copied, so a later change to the source is not visible through the result.
        if (enumerable is List<T> list) { return new List<T>(list); }
        Exception ThrownException = null;
        const int MAX_RETRIES = 10;
        int currCnt;
        for (currCnt = 0; currCnt < MAX_RETRIES; currCnt++)
        {
            try
            {
                return enumerable.ToList();
            }
            catch (Exception ex)
            {
                ThrownException = ex;
                try
                {
                    // The fallback sizes the list with Count() and then enumerates again. A change
                    // between the two only shifts the capacity, not the result.
                    list = new List<T>(enumerable.Count());
                    foreach (var item in enumerable) { list.Add(item); }
                    return list;
                }
                catch
                {
                    // Need to catch in case not changed to a list yet
                    // so it tries multiple times until they've converged.
                }
                continue;
            }
        }
        if (ThrownException is not null) { throw ThrownException; }
        return enumerable.ToList();
    }
}
