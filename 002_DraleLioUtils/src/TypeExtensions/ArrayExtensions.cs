/*
 * Extension methods that move data between flat arrays, jagged pages (T[][]), three-level reports
 * (T[][][]) and rectangular matrices (T[,]), padding ragged rows, copying, transposing, replacing
 * values, comparing, and writing CSV, tab-delimited or JSON text. Methods named InPlace rewrite
 * the caller's arrays, while the others build new outer arrays but keep references to the original
 * cell values. Boxed input goes through ExpandObjArray to settle its shape before the ForEachCell
 * and ToEachCell visitors walk its cells. Table conversion reads the first row as headers, infers
 * each column's kind with GetColumnType, then writes one JSON object per data row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DraleLio.Utils.TypeExtensions
{
    /// <summary>
    /// All members are static extension methods with no instance state; the only shared value is
    /// ExcelErrorPrefix, which the table-to-JSON conversion reads.
    /// </summary>
    public static class ArrayExtensions
    {
        /// <summary>
        /// Returns a new array with a sub section of this array. For example
        /// if you type this code:
        /// <code>var array = new double[] {1, 2, 3, 4}
        /// var subArray = array.SubArray( 2 ); // returns double[] {3, 4}</code>
        /// </summary>
        /// <typeparam name="T">The array type.</typeparam>
        /// <param name="array">The source array.</param>
        /// <param name="startIndex">The index to start the dub array. If negative, will be set to zero</param>
        /// <param name="length">The length of the returned array. If negative (default) returned array will be from the startIndex to end of source array</param>
        /// <returns>The sub array.</returns>
        public static T[] GetSubArray<T>(this T[] array, int startIndex, int length = -1)
        {
            // A negative length becomes the number of items from startIndex to the end, floored at
            // zero; for {1,2,3,4} with startIndex 1 that is 4 - 1 = 3, giving {2,3,4}. An explicit
            // length is used as given, so startIndex plus length must not exceed the source
            // length, or Array.Copy throws.
            if (length < 0)
                length = System.Math.Max(0, (array?.Length ?? 0) - startIndex);
            var result = new T[length];
            System.Array.Copy(array, startIndex, result, 0, length);
            return result;
        }

        /// <summary>
        /// Wraps the array as a single-row matrix of shape 1 by n, so {a,b,c} becomes a 1x3 matrix;
        /// a null array gives null rather than an empty matrix.
        /// </summary>
        public static T[,] To2DArrayRow<T>(this T[] array)
        {
            if (array == null)
                return null;

            var to = new T[1, array.Length];
            for (int i = 0; i < array.Length; i++)
                to[0, i] = array[i];
            return to;
        }

        /// <summary>
        /// Same as To2DArrayRow but as one column of n rows, so {a,b,c} becomes a 3x1 matrix with a
        /// at [0,0] and c at [2,0].
        /// </summary>
        public static T[,] To2DArrayColumn<T>(this T[] array)
        {
            if (array == null)
                return null;
            
            var to = new T[array.Length, 1];
            for (int i = 0; i < array.Length; i++)
                to[i, 0] = array[i];
            return to;
        }

        /// <summary>
        /// Marker text that, at the start of a string cell, makes ToJsonObjArrayFromTable treat the
        /// cell like a blank when deciding whether a data row is empty.
        /// </summary>
        internal const string ExcelErrorPrefix = "@XL!";

        /// <summary>
        /// Reshapes a boxed object[] or object[][] whose elements are themselves object arrays into
        /// the next deeper jagged type, so callers can then test for object[][] or object[][][]
        /// with a type check. Anything it cannot fully reshape is returned as the same reference,
        /// unchanged. The reshaping writes converted rows back into the input array's slots, so the
        /// caller's array is altered as well as the returned one.
        /// </summary>
        public static object ExpandObjArray(this object objArray)
        {
            if (objArray == null)
                return null;

            // Already a report, the deepest shape handled, so there is nothing to expand.
            if (objArray is object[][][])
                return objArray;

            // An object[][] counts as a report only if every element is null or deep: either
            // already an object[][] at runtime, or an object[] holding at least one object[] cell
            // and nothing but object[] or null cells.
            if (objArray is object[][] report)
            {
                var hit = false;
                var l = report?.Length ?? 0;
                if (l == 0)
                    return objArray;

                for (var i = 0; i < l; i++)
                {
                    var page = report[i];
                    bool isDeep;
                    if (page is object[][])
                        isDeep = true;
                    else
                    {
                        isDeep = (page != null
                                 && page.Any(c => c is object[])
                                 && page.All(c => c == null || c is object[]));
                    }
                    // One non-null page that is not deep, such as a row of plain values, means
                    // this is an ordinary page and the whole input is returned untouched.
                    if (!(page == null || isDeep)) 
                        return objArray;
                    if (isDeep && !hit)
                        hit = true;
                }

                if (!hit) // no nesting detected
                    return objArray;

                // The second pass rewrites each deep object[] page as an object[][] by casting its
                // cells; the casts succeed because the first pass confirmed every non-null cell is
                // an object[]. Example: {{{1},{2}}} typed as object[][] becomes an object[][][]
                // with one page of two rows.
                for (var i = 0; i < l; i++)
                {
                    var page = report[i];
                    if (page != null && !(page is object[][]))
                        report[i] = page.Select(c => (object[])c).ToArray();
                }

                // A new outer object[][][] is built; the page objects inside it are the ones just
                // stored back into the input.
                return report.Select(p => (object[][])p).ToArray();
            }

            // For a flat object[], every non-null element must be an array before anything is
            // reshaped; hit records that at least one such element exists, and isDeep records that
            // some element is an object[][] or contains an object[] cell.
            if (objArray is object[] page2)
            {
                var l = page2?.Length ?? 0;
                if (l == 0)
                    return objArray;

                var hit = false;
                var isDeep = false;
                for (var i = 0; i < l; i++)
                {
                    var row = page2[i];
                    var is2 = row is object[][];
                    var is1 = is2 || row is object[];

                    if(row != null)
                    {
                        // A scalar element anywhere means the input is a plain row, and it stays
                        // as it is.
                        if (!is1)
                            return objArray;
                        if (!hit) 
                            hit = true;

                        // A shallow row with no array cells leaves isDeep unset; once isDeep is
                        // set, later rows skip this test and it stays set.
                        if (!isDeep && !is2 && !((object[])row).Any(c => c is object[])) 
                            continue;

                        isDeep = true;
                    }
                }
                if (!hit)
                    return objArray;

                // Shallow case: {{1,2},{3}} held as an object[] becomes an object[][] of the same
                // row arrays, with null elements kept as null rows.
                if (!isDeep)
                    return page2.Select(r => (object[])r).ToArray();

                // Deep case: each row not already an object[][] is rebuilt with an as cast to
                // object[] per cell, so cells that are not object[] come out null in the rebuilt
                // row.
                for (var i = 0; i < l; i++)
                {
                    var row = page2[i];
                    if (row != null && !(row is object[][]))
                    {
                        if (row is object[] rows)
                            page2[i] = rows.Select(r => r as object[]).ToArray();
                    }
                }

                // The result is a report whose pages are the rows as rewritten above; null rows
                // stay null pages.
                return page2.Select(p => p as object[][]).ToArray();
            }

            return objArray;
        }

        /// <summary>
        /// Boxes each element into a new object[], running elementConverter first when one is
        /// given; a null source gives null. Example: int {1,2} with the converter x =&gt; x * 10
        /// gives object {10,20}.
        /// </summary>
        public static object[] ToObjectArray<T>(this T[] from, Func<T, object> elementConverter = null)
        {
            if (from == null)
                return null;

            var l = from.Length;
            var to = new object[l];
            for (var i = 0; i < l; i++)
                to[i] = elementConverter == null ? from[i] : elementConverter(from[i]);
            return to;
        }

        /// <summary>
        /// Applies ToObjectArray row by row, so null rows stay null in the result and each row gets
        /// its own new object[].
        /// </summary>
        public static object[][] ToObjectPage<T>(this T[][] from, Func<T, object> elementConverter = null)
        {
            if (from == null)
                return null;

            var l = from.Length;
            var to = new object[l][];
            for (var i = 0; i < l; i++)
                to[i] = ToObjectArray(from[i], elementConverter);
            return to;
        }

        /// <summary>
        /// Repeats ToObjectPage for each page of a three-level array, keeping null pages as null.
        /// </summary>
        public static object[][][] ToObjectReport<T>(this T[][][] from, 
            Func<T, object> elementConverter = null)
        {
            if (from == null)
                return null;

            var l = from.Length;
            var to = new object[l][][];
            for (var i = 0; i < l; i++)
                to[i] = ToObjectPage(from[i], elementConverter);
            return to;
        }

        /// <summary>
        /// Copies a matrix cell by cell into an object matrix with the same row and column counts,
        /// boxing values and applying elementConverter when one is given.
        /// </summary>
        public static object[,] ToObjectMatrix<T>(this T[,] from,
            Func<T, object> elementConverter = null)
        {
            if (from == null)
                return null;

            var rows = from.NumRows();
            var cols = from.NumColumns();
            var to = new object[rows, cols];
            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < cols; j++)
                {
                    to[i, j] = elementConverter == null ?
                        from[i, j] : elementConverter(from[i, j]);
                }
            }
            return to;
        }

        /// <summary>
        /// Pads every row shorter than the widest row with default values by swapping in a new,
        /// longer row; null rows become full-width rows of defaults when any row has cells.
        /// Example: rows of length 3, 1 and null become three rows of length 3, with the second
        /// keeping its one value first. Rows already at full width keep their identity.
        /// </summary>
        public static T[][] FillGapsInPlace<T>(this T[][] page)
        {
            if (page == null)
                return null;

            // Max on an empty sequence throws, so a page with no rows gets an explicit width of
            // zero.
            var maxWidth = page.Length == 0 ? 0 : page.Max(r => r?.Length ?? 0);
            for (int r = 0; r < page.Length; r++)
            {
                var row = page[r];
                var rowLen = row?.Length ?? 0;
                if (rowLen < maxWidth)
                {
                    var newRow = new T[maxWidth];
                    row?.CopyTo(newRow, 0);
                    page[r] = newRow;
                }


            }

            return page;
        }

        /// <summary>
        /// This is intended to deal with the case of some ragged right pages...
        /// Sometimes, react will get jagged array rows confused when converting
        /// from row major to column major during serialization.  So ensure that
        /// an object array page has the same width across all rows.
        /// </summary>
        public static T[][] FillGaps<T>(this T[][] page)
        {
            if (page == null)
                return null;

            // CopyRows gives a new outer array and new rows, so the padding here never touches the
            // caller's page.
            var copy = page.CopyRows();
            return FillGapsInPlace(copy);
        }

        /// <summary>
        /// This is intended to deal with the case of some ragged right report pages...
        /// Sometimes, react will get jagged array rows confused when converting
        /// from row major to column major during serialization.  So ensure that
        /// an object array page has the same width across all rows.
        /// </summary>
        public static T[][][] FillGapsInPlace<T>(this T[][][] report)
        {
            if (report == null)
                return null;

            // Each page is padded to its own widest row, so pages can end up with different
            // widths; a null page passes through the page overload's null check without effect.
            foreach (var page in report)
                page.FillGapsInPlace();

            return report;
        }

        /// <summary>
        /// This is intended to deal with the case of some ragged right report pages...
        /// Sometimes, react will get jagged array rows confused when converting
        /// from row major to column major during serialization.  So ensure that
        /// an object array page has the same width across all rows.
        /// </summary>
        public static T[][][] FillGaps<T>(this T[][][] report)
        {
            if (report == null)
                return null;

            // Builds a new outer array of independently padded page copies; the input report and
            // its pages stay as they were.
            return report.Select(p => p.FillGaps()).ToArray();
        }
        /// <summary>
        /// returns the number of rows in a matrix
        /// </summary>
        public static int NumRows<T>(this T[,] matrix)
        {
            return matrix.GetLength(0);
        }

        /// <summary>
        /// returns the number of columns in the matrix
        /// </summary>
        public static int NumColumns<T>(this T[,] matrix)
        {
            return matrix.GetLength(1);
        }

        /// <summary>
        /// returns the number of cells in the matrix
        /// </summary>
        public static int NumCells<T>(this T[,] matrix)
        {
            // The product of both dimension lengths: a 3x4 matrix gives 12, and any matrix with a
            // zero dimension gives 0.
            return matrix.GetLength(0) * matrix.GetLength(1);
        }

        /// <summary>Copies the source array to the beginning of the target 
        /// array.</summary>
        public static void CopyTo<T>(this T[,] source, T[,] target)
        {
            if (source == null || target == null) return;
            // Both source and target start at row 0, column 0, so the overlapping top-left block
            // is copied and the rest of target keeps its values.
            CopyTo<T>(source, target, 0, 0, 0, 0);
        }

        /// <summary>Copies the source array to the a sub section of the 
        /// target array.</summary>
        public static void CopyTo<T>(this T[,] source, T[,] target, int firstSourceRow, 
            int firstSourceColumn, int firstTargetRow = 0, int firstTargetCol = 0)
        {
            if (source == null || target == null) return;

            // The rows copied are limited by the source rows left after firstSourceRow and the
            // target rows free after firstTargetRow, the latter floored at zero. Example: 3x3
            // source, 2x5 target, source start (1,0), target start (0,2): rows = min(2, 2) = 2 and
            // columns = min(3, 3) = 3, so source rows 1-2 fill target rows 0-1 in columns 2-4.
            var rowLimit = Math.Min(source.NumRows() - firstSourceRow, 
                Math.Max(0, target.NumRows() - firstTargetRow));
            var colLimit = Math.Min(source.NumColumns() - firstSourceColumn, 
                Math.Max(0, target.NumColumns() - firstTargetCol));
            for (var i = firstSourceRow; i < rowLimit + firstSourceRow; i++)
            {
                for (var j = firstSourceColumn; j < colLimit + firstSourceColumn; j++)
                {
                    // A negative firstSourceRow or firstSourceColumn shifts the block so that the
                    // leading target cells receive default(T) instead of reading outside the
                    // source.
                    target[i - firstSourceRow + firstTargetRow, 
                           j - firstSourceColumn + firstTargetCol] = (j >= 0 && i >= 0)
                                                                     ? source[i, j]
                                                                     : default(T);
                }
            }
        }

        public static void CopyTo<T>(this T[][] source, T[,] target, Func<T, T> checkAndReplace = null, 
            int firstTargetRow = 0, int firstTargetCol = 0) 
        {
            if (source == null || target == null)
                return;

            // Only rows and columns that fit in target after the offsets are written; target cells
            // outside that range, or past the end of a short source row when no replacer is given,
            // keep their previous values.
            var rowLimit = Math.Min(source.Length, Math.Max(0, target.NumRows() - firstTargetRow));
            var colLimit = Math.Max(0, target.NumColumns() - firstTargetCol);

            if (checkAndReplace == null)
            {
                for (var i = 0; i < rowLimit; i++)
                {
                    var rowWidth = source[i]?.Length ?? 0;
                    for (int j = 0, to = Math.Min(rowWidth, colLimit); j < to; j++)
                        target[i + firstTargetRow, j + firstTargetCol] = source[i][j];
                }
            }
            else
            {
                // With a replacer every column up to colLimit is written, passing default(T) for
                // cells past the end of a short or null row, so the replacer can supply a fill
                // value.
                for (var i = 0; i < rowLimit; i++)
                {
                    var rowWidth = source[i]?.Length ?? 0;
                    for (int j = 0; j < colLimit; j++)
                        target[i + firstTargetRow, j + firstTargetCol] = checkAndReplace(j < rowWidth ? source[i][j] : default(T));
                }
            }
        }

        /// <summary>
        /// Returns source itself, not a copy, when it already has at least len items; otherwise
        /// returns a new array of len defaultVal items with the source copied to the front.
        /// Example: {1,2}.Extend(4, 9) gives {1,2,9,9}; a null source gives len copies of
        /// defaultVal, or null when len is zero or less.
        /// </summary>
        public static T[] Extend<T>(this T[] source, int len, T defaultVal = default(T))
        {
            if ((source?.Length ?? 0) >= len)
                return source;

            var replacement = Enumerable.Repeat(defaultVal, len).ToArray();
            if ((source?.Length ?? 0) > 0)
                source.CopyTo(replacement, 0);
            return replacement;
        }

        /// <summary>
        /// Like Extend, except the slots after the copied items take the source's last item;
        /// defaultVal fills the array only when source is null or empty. Example:
        /// {1,2}.ExtendAndFillLast(4, 9) gives {1,2,2,2}.
        /// </summary>
        public static T[] ExtendAndFillLast<T>(this T[] source, int len, T defaultVal = default(T))
        {
            if ((source?.Length ?? 0) >= len)
                return source;

            var replacement = Enumerable.Repeat(defaultVal, len).ToArray();
            if ((source?.Length ?? 0) > 0)
            {
                source.CopyTo(replacement, 0);

                var extendVal = source.Last();
                for (int r = source.Length; r < len; r++)
                    replacement[r] = extendVal;
            }
            return replacement;
        }

        /// <summary>
        /// Creates a blind clone of the source rows... <b>Caution: </b> this should not
        ///  be considered a "deep" clone as mutable contained objects (e.g. List)
        ///  will still be referenced.
        ///  This method returns a new jagged array with the same size with each row
        ///  containing the same contents.  
        /// </summary>
        public static T[][] CloneRows<T>(
            this T[][] source)
        {
            // Null rows stay null in the clone, and a null source gives null.
            if (source == null)
                return null;

            var clone = new T[source.Length][];
            for (int i = 0; i < source.Length; i++)
            {
                var row = source[i];
                if (row != null)
                {
                    var rowClone = new T[row.Length];
                    row.CopyTo(rowClone, 0);
                    clone[i] = rowClone;
                }
            }
            return clone;
        }

        /// <summary>
        /// Makes the same shape of copy as CloneRows, except that each cell may pass through
        /// checkAndReplace on the way; without a replacer the result matches CloneRows, null rows
        /// included.
        /// </summary>
        public static T[][] CopyRows<T>(
            this T[][] source,
            Func<T, T> checkAndReplace = null)
        {
            if (source == null)
                return null;

            var clone = new T[source.Length][];
            for (int r = 0; r < source.Length; r++)
            {
                var row = source[r];
                if (row != null)
                {
                    var rowLen = row.Length;
                    var rowClone = new T[rowLen];
                    for (int c = 0; c < rowLen; c++)
                        rowClone[c] = checkAndReplace == null ? row[c] : checkAndReplace(row[c]);
                    clone[r] = rowClone;
                }
            }
            return clone;
        }

        public static T[][][] CloneRows<T>(
            this T[][][] source)
        {
            if (source == null)
                return null;

            // Each page goes through the jagged CloneRows, which returns null for a null page, so
            // null pages survive as null.
            var rows = new T[source.Length][][];
            for (int i = 0; i < source.Length; i++)
                rows[i] = source[i].CloneRows();
            return rows;
        }

        public static T[][][] CopyRows<T>(this T[][][] source, Func<T, T> checkAndReplace = null)
        {
            if (source == null)
                return null;

            // Pages are copied independently through the jagged CopyRows, all with the same
            // replacer.
            var rows = new T[source.Length][][];
            for (int pageIdx = 0; pageIdx < source.Length; pageIdx++)
            {
                var page = source[pageIdx].CopyRows(checkAndReplace);
                rows[pageIdx] = page;
            }
            return rows;
        }

        /// <summary>
        /// converts a jagged array into a multi-dim array 
        /// </summary>
        public static T[,] To2DArray<T>(this T[][] jaggedArray, Func<T, T> checkAndReplace = null)
        {
            if (jaggedArray == null)
                return null;

            // The matrix is as wide as the widest row; shorter rows leave default cells at their
            // end, or cells holding checkAndReplace(default) when a replacer is given. Example:
            // {{1,2},{3}} becomes the 2x2 matrix {{1,2},{3,0}}. No rows gives a 0x0 matrix.
            var rows = jaggedArray.Length;
            if (rows == 0)
                return new T[0, 0];
            var cols = jaggedArray.Max(r => r?.Length ?? 0);
            var matrix = new T[rows, cols];
            jaggedArray.CopyTo(matrix, checkAndReplace);
            return matrix;
        }

        /// <summary>
        /// Returns a new array with each value replaced using the provided
        /// function.  
        /// </summary>
        public static T[,] Replace<T>(this T[,] array, Func<T, T> replaceFunc)
        {
            // A null replaceFunc gives null, not an unchanged copy.
            if (array == null || replaceFunc == null)
                return null;

            var rows = array.NumRows();
            var cols = array.NumColumns();

            var converted = new T[rows, cols];

            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < cols; j++)
                    converted[i, j] = replaceFunc(array[i, j]);
            }

            return converted;
        }

        public static void ReplaceInPlace<T>(this T[] array, Func<T, T> replaceFunc)
        {
            // A null or empty array, or a null replaceFunc, leaves everything as it is.
            var l = array?.Length ?? 0;
            if (l == 0 || replaceFunc == null)
                return;

            for (var i = 0; i < l; i++)
                array[i] = replaceFunc(array[i]);
        }


        public static void ReplaceInPlace<T>(this T[][] array, Func<T, T> replaceFunc)
        {
            var l = array?.Length ?? 0;
            if (l == 0 || replaceFunc == null)
                return;

            // Rows are updated through the flat overload, which passes over null rows because
            // their length counts as zero.
            for (var i = 0; i < l; i++)
                ReplaceInPlace(array[i], replaceFunc);
        }


        public static void ReplaceInPlace<T>(this T[][][] array, Func<T, T> replaceFunc)
        {
            var l = array?.Length ?? 0;
            if (l == 0 || replaceFunc == null)
                return;

            // Each page goes through the jagged overload, so null pages and null rows are both
            // skipped.
            for (var i = 0; i < l; i++)
                ReplaceInPlace(array[i], replaceFunc);
        }

        public static void ReplaceInPlace<T>(this T[,] array, Func<T, T> replaceFunc)
        {
            // Length on a multi-dimensional array is its total cell count, so a matrix with any
            // zero dimension returns early.
            if (array == null || array.Length == 0 || replaceFunc == null)
                return;

            var rows = array.NumRows();
            var cols = array.NumColumns();

            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < cols; j++)
                    array[i, j] = replaceFunc(array[i, j]);
            }
        }

        /// <summary>
        /// Switches the rows with the columns.
        /// </summary>
        /// <returns>A new array</returns>
        public static T[,] Transpose<T>(this T[,] source, Func<T, T> checkAndReplace = null)
        {
            if (source == null)
                return null;

            var rows = source.NumRows();
            var cols = source.NumColumns();

            // The target is cols by rows, so a 2x3 source gives a 3x2 result, with target[c, r]
            // taken from source[r, c].
            var target = new T[cols, rows];

            if (checkAndReplace == null)
            {
                for (var r = 0; r < rows; r++)
                {
                    for (var c = 0; c < cols; c++)
                        target[c, r] = source[r, c];
                }
            }
            else
            {
                for (var r = 0; r < rows; r++)
                {
                    for (var c = 0; c < cols; c++)
                        target[c, r] = checkAndReplace(source[r, c]);
                }
            }

            return target;
        }

        /// <summary>
        /// Turns rows into columns on a jagged array: the result has one row per column of the
        /// widest source row, each as long as the source row count. Missing cells, from short or
        /// null rows, become default(T) or checkAndReplace(default). Example: {{1,2,3},{4}} becomes
        /// {{1,4},{2,0},{3,0}}.
        /// </summary>
        public static T[][] TransposeAndFill<T>(
            this T[][] source, Func<T, T> checkAndReplace = null)
        {
            if (source == null)
                return null;

            var rows = source.Length;
            var outerLen = rows == 0 ? 0 : source.Max(r => r?.Length ?? 0);
            var innerLen = rows;

            var target = new T[outerLen][];

            if (checkAndReplace == null)
            {
                for (var c = 0; c < outerLen; c++)
                {
                    var newRow = new T[innerLen];
                    for (var r = 0; r < innerLen; r++)
                    {
                        var row = source[r];
                        newRow[r] = row != null && c < row.Length ? row[c] : default(T);
                    }
                    target[c] = newRow;
                }
            }
            else
            {
                for (var c = 0; c < outerLen; c++)
                {
                    var newRow = new T[innerLen];
                    for (var r = 0; r < innerLen; r++)
                    {
                        var row = source[r];
                        newRow[r] = checkAndReplace(row != null && c < row.Length ? row[c] : default(T));
                    }
                    target[c] = newRow;
                }
            }

            return target;
        }

        /// <summary>
        /// Performs the same transposition for any sequence of rows. The source is enumerated by
        /// Count, by Max and again once for each output row, so it must give the same rows in the
        /// same order on every pass.
        /// </summary>
        public static T[][] TransposeAndFill<T>(
            this IEnumerable<T[]> source, Func<T, T> checkAndReplace = null)
        {
            if (source == null)
                return null;

            var rows = source.Count();
            var outerLen = rows == 0 ? 0 : source.Max(r => r?.Length ?? 0);
            var innerLen = rows;

            var target = new T[outerLen][];

            if (checkAndReplace == null)
            {
                for (var c = 0; c < outerLen; c++)
                {
                    var newRow = new T[innerLen];
                    var r = 0;
                    foreach (var row in source)
                    {
                        newRow[r] = row != null && c < row.Length ? row[c] : default(T);
                        r++;
                    }
                    target[c] = newRow;
                }
            }
            else
            {
                for (var c = 0; c < outerLen; c++)
                {
                    var newRow = new T[innerLen];
                    var r = 0;
                    foreach (var row in source)
                    {
                        newRow[r] = checkAndReplace(row != null && c < row.Length ? row[c] : default(T));
                        r++;
                    }
                    target[c] = newRow;
                }
            }

            return target;
        }

        /// <summary>
        /// necessary to be used after some transpositions in case the 
        /// transposition cut off the end of the rows in a jagged array of data
        /// </summary>
        public static T[][] FillGridInPlace<T>(this T[][] source, Func<T, T> checkAndReplace = null)
        {
            if (source == null)
                return null;

            // Pads short and null rows to the widest row's length by replacing them in source;
            // with checkAndReplace, every cell of every row, padding included, is then rewritten
            // in place. When all rows are null or empty the width is zero and nothing changes.
            int rows = source.Length;
            var cols = rows == 0 ? 0 : source.Max(r => r?.Length ?? 0);
            if (checkAndReplace == null)
            {
                for (var r = 0; r < rows; r++)
                {
                    var row = source[r];
                    var rowLen = row?.Length ?? 0;
                    if (rowLen < cols)
                    {
                        var expandedRow = new T[cols];
                        row?.CopyTo(expandedRow, 0);
                        source[r] = expandedRow;
                    }
                }
            }
            else
            {
                for (var r = 0; r < rows; r++)
                {
                    var row = source[r];
                    var rowLen = row?.Length ?? 0;
                    if (rowLen < cols)
                    {
                        var expandedRow = new T[cols];
                        row?.CopyTo(expandedRow, 0);
                        // Assigning row as well makes the replacement loop below work on the new
                        // padded row rather than the old short one.
                        source[r] = row = expandedRow;
                    }
                    for (var c = 0; c < cols; c++)
                        row[c] = checkAndReplace(row[c]);
                }
            }

            return source;
        }
        /// <summary>
        /// Copies each matrix row into its own new array, optionally passing values through
        /// checkAndReplace; a matrix with no rows gives an empty jagged array.
        /// </summary>
        public static T[][] ToJaggedArray<T>(this T[,] matrix, Func<T, T> checkAndReplace = null)
        {
            if (matrix == null)
                return null;

            var rows = matrix.NumRows();
            var cols = matrix.NumColumns();

            var jagged = new T[rows][];

            if (checkAndReplace == null)
            {
                for (var r = 0; r < rows; r++)
                {
                    var row = new T[cols];
                    for (var c = 0; c < cols; c++)
                        row[c] = matrix[r, c];
                    jagged[r] = row;
                }
            }
            else
            {
                for (var r = 0; r < rows; r++)
                {
                    var row = new T[cols];
                    for (var c = 0; c < cols; c++)
                        row[c] = checkAndReplace(matrix[r, c]);
                    jagged[r] = row;
                }
            }

            return jagged;
        }


        /// <summary>
        /// Performs the same row-by-row copy as ToJaggedArray, collected into a List presized to
        /// the row count.
        /// </summary>
        public static List<T[]> ToArrayList<T>(this T[,] matrix, Func<T, T> checkAndReplace = null)
        {
            if (matrix == null)
                return null;

            var rows = matrix.NumRows();
            var cols = matrix.NumColumns();

            var jagged = new List<T[]>(rows);

            if (checkAndReplace == null)
            {
                for (var r = 0; r < rows; r++)
                {
                    var row = new T[cols];
                    for (var c = 0; c < cols; c++)
                        row[c] = matrix[r, c];
                    jagged.Add(row);
                }
            }
            else
            {
                for (var r = 0; r < rows; r++)
                {
                    var row = new T[cols];
                    for (var c = 0; c < cols; c++)
                        row[c] = checkAndReplace(matrix[r, c]);
                    jagged.Add(row);
                }
            }

            return jagged;
        }
        /// <summary>
        /// run through the cells of a matrix, running a lambda function for each
        /// </summary>
        public static T[,] ReplaceVals<T>(this T[,] matrix, Func<T, T> checkAndReplace)
        {
            // Always builds a new matrix; with a null checkAndReplace the result is a plain copy.
            if (matrix == null)
                return null;

            var rows = matrix.NumRows();
            var cols = matrix.NumColumns();

            var newVals = new T[rows, cols];

            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < cols; c++)
                {
                    var curValue = matrix[r, c];
                    if (checkAndReplace != null)
                        curValue = checkAndReplace(curValue);
                    newVals[r, c] = curValue;
                }
            }

            return newVals;
        }

        /// <summary>
        /// Copies each row into a new array, applying checkAndReplace when given. A null row is
        /// replaced by nullRowReplacement, and that same array instance is stored for every null
        /// row; a null row is only allowed when nullRowReplacement is supplied.
        /// </summary>
        public static T[][] ReplaceVals<T>(this T[][] matrix, Func<T, T> checkAndReplace, T[] nullRowReplacement = null)
        {
            if (matrix == null)
                return null;

            var rows = matrix.Length;
            var newVals = new T[rows][];

            for (var r = 0; r < rows; r++)
            {
                var row = matrix[r];
                if (row == null && nullRowReplacement != null)
                {
                    newVals[r] = nullRowReplacement;
                    continue;
                }

                var cols = row.Length;
                var newRow = new T[cols];
                newVals[r] = newRow;

                for (var c = 0; c < cols; c++)
                {
                    T curValue = row[c];
                    if (checkAndReplace != null)
                        curValue = checkAndReplace(curValue);
                    newRow[c] = curValue;
                }
            }

            return newVals;
        }

        public static void ReplaceValsInPlace<T>(this T[][] matrix, Func<T, T> checkAndReplace,
            T[] nullRowReplacement = null)
        {
            // There is nothing to do without either a replacer or a null-row substitute. Otherwise
            // null rows take the shared nullRowReplacement array, and with a replacer the other
            // rows are rewritten cell by cell; when checkAndReplace is given, any null row needs
            // nullRowReplacement.
            if (matrix == null || (checkAndReplace == null && nullRowReplacement == null))
                return;

            var rows = matrix.Length;

            for (var r = 0; r < rows; r++)
            {
                var row = matrix[r];
                if (row == null && nullRowReplacement != null)
                {
                    matrix[r] = nullRowReplacement;
                    continue;
                }
                if (checkAndReplace == null)
                    continue;

                var cols = row.Length;

                for (var c = 0; c < cols; c++)
                    row[c] = checkAndReplace == null ? row[c] : checkAndReplace(row[c]);
            }
        }

        /// <summary>
        /// Joins the byte arrays end to end, skipping nulls. When totalLength is 0 it becomes the
        /// sum of the array lengths; a larger totalLength leaves zero bytes at the end, and it must
        /// not be smaller than that sum. Example: {1,2} and {3} give {1,2,3}.
        /// </summary>
        public static byte[] Concat(this byte[][] arrays, int totalLength = 0)
        {
            if (arrays == null)
                return null;

            if (totalLength == 0)
                totalLength = arrays.Sum(a => a?.Length ?? 0);
            var all = new byte[totalLength];
            var atLen = 0;
            foreach (var toAdd in arrays)
            {
                if (toAdd == null)
                    continue;

                Buffer.BlockCopy(toAdd, 0, all, atLen, toAdd.Length);
                atLen += toAdd.Length;
            }
            return all;
        }

        /// <summary>
        /// Generic form of the byte version using Array.Copy; extra room from a larger totalLength
        /// stays default(T).
        /// </summary>
        public static T[] Concat<T>(this T[][] arrays, int totalLength = 0)
        {
            if (arrays == null)
                return null;

            if (totalLength == 0)
                totalLength = arrays.Sum(a => a?.Length ?? 0);
            var all = new T[totalLength];
            var atLen = 0;
            foreach (var toAdd in arrays)
            {
                if (toAdd == null)
                    continue;

                Array.Copy(toAdd, 0, all, atLen, toAdd.Length);
                atLen += toAdd.Length;
            }
            return all;
        }

        /// <summary>
        /// Estimates the page's cell count as the row count times the first row's length and
        /// compares it with 1,500,000. A page of 2,000 rows with an 800-cell first row gives
        /// 1,600,000 and returns true. Null or empty pages, or a null first row, give false.
        /// </summary>
        public static bool IsGcWorthy<T>(this T[][] page)
        {
            return page == null || page.Length == 0
                ? false
                : page.Length * (page[0]?.Length ?? 0) > 1500000;
        }

        /// <summary>
        /// Treats the array as one CSV row. A null array becomes a single null row, which produces
        /// an empty string rather than null.
        /// </summary>
        public static string ToCsv<T>(
            this T[] array,
            CsvQuotes quotes = CsvQuotes.asneeded,
            string delimiter = ",")
        {
            return ToCsv(new T[][] { array }, quotes, delimiter);
        }

        public static string ToCsv<T>(
            this T[][] arrays,
            CsvQuotes quotes = CsvQuotes.asneeded,
            string delimiter = ",")
        {
            if (arrays == null)
                return null;

            // A delimiter containing a double quote would clash with the quoting, so a comma is
            // used instead.
            if (delimiter.Contains("\""))
                delimiter = ",";

            // Null rows produce empty lines and null cells produce empty fields; rows are joined
            // with Environment.NewLine. Each quoted field has its inner quotes passed through
            // EscapeSubstring with a double quote as the escape character.
            var strArray = arrays.Select(row => row == null
                ? string.Empty
                : string.Join(delimiter,
                    row.Select(cell =>
                    {
                        if (cell == null)
                            return string.Empty;
                        var rowVal = cell.ToString();
                        switch (quotes)
                        {
                            case CsvQuotes.asneeded:
                                // A value is quoted only when it holds the delimiter, a double
                                // quote or the Environment.NewLine sequence. Example with a comma
                                // delimiter: a,b is written in quotes while ab stays bare.
                                return !rowVal.Contains(delimiter)
                                    && !rowVal.Contains("\"")
                                    && !rowVal.Contains(Environment.NewLine)
                                    ? rowVal
                                    : "\"{0}\"".Fmt(rowVal.EscapeSubstring("\"", '\"'));
                            // Only cells that are strings at runtime get quotes; numbers, dates
                            // and other values are written bare from ToString.
                            case CsvQuotes.allstrings:
                                return !(cell is string)
                                    ? rowVal
                                    : "\"{0}\"".Fmt(rowVal.EscapeSubstring("\"", '\"'));
                            case CsvQuotes.allfields:
                                return "\"{0}\"".Fmt(rowVal.EscapeSubstring("\"", '\"'));
                            case CsvQuotes.none:
                                return rowVal;
                            default:
                                return rowVal;
                        }
                    })))
                .ToList();

            return string.Join(Environment.NewLine, strArray);
        }

        /// <summary>
        /// Joins cells with tabs and rows with Environment.NewLine; null rows give empty lines and
        /// null cells give empty fields. Unless keepTabs is set, each tab inside a value becomes
        /// four spaces so it cannot be read as a column break.
        /// </summary>
        public static string ToTabDelimited<T>(
            this T[][] arrays,
            bool keepTabs = false)
        {
            if (arrays == null)
                return null;

            var strArray = arrays.Select(row => row == null
                ? string.Empty
                : string.Join("\t",
                    row.Select(cell =>
                    {
                        var rowVal = cell?.ToString() ?? string.Empty;
                        return keepTabs ? rowVal : rowVal.Replace("\t", "    ");
                    })))
                .ToList();

            return string.Join(Environment.NewLine, strArray);
        }
        #region equality comparison

        /// <summary>
        /// Turns the per-element IsDiff overload that takes maxAbsDiffToIgnore into an equality
        /// test and hands it to MatrixIsDiff.
        /// </summary>
        public static bool IsDiff<T>(
            this T[,] matrix1, T[,] matrix2,
            double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
        {
            return MatrixIsDiff(matrix1, matrix2, (o1, o2) => !o1.IsDiff(o2, maxAbsDiffToIgnore));
        }

        public static bool IsDiff<T>(
            this T[,] matrix1, T[,] matrix2,
            Func<T, T, bool> equalityComparer)
        {
            return MatrixIsDiff(matrix1, matrix2, equalityComparer);
        }

        static bool MatrixIsDiff<T>(
            T[,] matrix1, T[,] matrix2,
            Func<T, T, bool> equalityComparer)
        {
            // Two nulls count as equal; exactly one null counts as a difference.
            if (matrix1 == null && matrix2 == null)
                return false;
            if (matrix1 == null ^ matrix2 == null)
                return true;
            // Equal cell counts together with equal row counts imply equal column counts, so this
            // pair of tests covers both dimensions. Example: a 2x6 and a 3x4 matrix both hold 12
            // cells but differ in rows.
            if (matrix1.NumCells() != matrix2.NumCells()
                || matrix1.NumRows() != matrix2.NumRows())
            {
                return true;
            }

            for (var i = 0; i < matrix1.NumRows(); i++)
            {
                for (var j = 0; j < matrix1.NumColumns(); j++)
                {
                    // Each cell pair goes through an IsDiff overload taking the comparer, and the
                    // scan stops at the first difference found.
                    if (matrix1[i, j].IsDiff(matrix2[i, j], equalityComparer))
                        return true;
                }
            }
            return false;
        }

        public static bool IsDiff<T>(
            this T[][] arrays1, T[][] arrays2,
            double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
        {
            // Uses the same tolerance wrapping as the matrix version, applied to jagged arrays.
            return JaggedArrayIsDiff(arrays1, arrays2, (o1, o2) => !o1.IsDiff(o2, maxAbsDiffToIgnore));
        }

        public static bool IsDiff<T>(
            this T[][] arrays1, T[][] arrays2,
            Func<T, T, bool> equalityComparer)
        {
            return JaggedArrayIsDiff(arrays1, arrays2, equalityComparer);
        }

        static bool JaggedArrayIsDiff<T>(
            T[][] arrays1, T[][] arrays2,
            Func<T, T, bool> equalityComparer)
        {
            // Outer lengths must match; then each row pair goes through the flat-array IsDiff,
            // which reaches ArrayIsDiff, so two null rows are equal and a null row against a
            // non-null row is a difference.
            if (arrays1 == null && arrays2 == null)
                return false;
            if (arrays1 == null ^ arrays2 == null)
                return true;
            if (arrays1.Length != arrays2.Length)
                return true;

            for (var i = 0; i < arrays1.Length; i++)
            {
                if (arrays1[i].IsDiff(arrays2[i], equalityComparer))
                    return true;
            }
            return false;
        }

        public static bool IsDiff<T>(
            this T[][][] arrays1, T[][][] arrays2,
            double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
        {
            return MultiArrayIsDiff(arrays1, arrays2, (o1, o2) => !o1.IsDiff(o2, maxAbsDiffToIgnore));
        }

        public static bool IsDiff<T>(
            this T[][][] arrays1, T[][][] arrays2,
            Func<T, T, bool> equalityComparer)
        {
            return MultiArrayIsDiff(arrays1, arrays2, equalityComparer);
        }

        /// <summary>
        /// Follows the same pattern one level up: page pairs go through the jagged IsDiff, so nulls
        /// are handled at every level as in JaggedArrayIsDiff.
        /// </summary>
        static bool MultiArrayIsDiff<T>(
            T[][][] arrays1, T[][][] arrays2,
            Func<T, T, bool> equalityComparer)
        {
            if (arrays1 == null && arrays2 == null)
                return false;
            if (arrays1 == null ^ arrays2 == null)
                return true;
            if (arrays1.Length != arrays2.Length)
                return true;

            for (var i = 0; i < arrays1.Length; i++)
            {
                if (arrays1[i].IsDiff(arrays2[i], equalityComparer))
                    return true;
            }
            return false;
        }

        public static bool IsDiff<T>(
            this T[] array1, T[] array2,
            double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
        {
            return array1.ArrayIsDiff(array2, (o1, o2) => !o1.IsDiff(o2, maxAbsDiffToIgnore));
        }

        public static bool IsDiff<T>(this T[] array1, T[] array2, Func<T, T, bool> equalityComparer)
        {
            return array1.ArrayIsDiff(array2, equalityComparer);
        }

        /// <summary>
        /// Two null arrays are equal, while one null array or a length mismatch is a difference;
        /// otherwise elements are compared in order. Null elements are settled here without calling
        /// equalityComparer: two nulls match and a single null is a difference. The first pair the
        /// comparer rejects makes the result true.
        /// </summary>
        public static bool ArrayIsDiff<T>(this T[] array1, T[] array2, Func<T, T, bool> equalityComparer)
        {
            if (array1 == null && array2 == null)
                return false;
            if (array1 == null ^ array2 == null)
                return true;
            if (array1.Length != array2.Length)
                return true;

            for (var i = 0; i < array1.Length; i++)
            {
                var val1 = array1[i];
                var val2 = array2[i];
                if (val1 == null && val2 == null)
                    continue;
                if (val1 == null ^ val2 == null)
                    return true;
                if (!equalityComparer(val1, val2))
                    return true;
            }

            return false;
        }
        #endregion

        #region json stuff


        /// <summary>
        /// Converts a header-row table to JSON with ToJsonObjArrayFromTable and deserializes that
        /// text as an array of T, passing the flags straight through. When the table cannot be
        /// converted, such as a null table or empty or repeated headers without
        /// ignoreEmptyAndDupedColLabels, the result is null rather than an empty sequence.
        /// </summary>
        public static IEnumerable<T> ToObjectsFromTable<T>(this object[][] table, 
            Dictionary<string, JsonType> columnTypes = null, bool parseNumbers = false,
            bool nullableNumbersOk = false, bool parseBools = false, bool nullableBoolsOk = false,
            bool parseDateTimes = false, bool nullableDateTimesOk = false, 
            bool ignoreEmptyAndDupedColLabels = false, string[] validLabels = null)
        {
            var json = table.ToJsonObjArrayFromTable(columnTypes, parseNumbers, nullableNumbersOk,
                 parseBools, nullableBoolsOk, parseDateTimes, nullableDateTimesOk, ignoreEmptyAndDupedColLabels, validLabels);
            return string.IsNullOrWhiteSpace(json) ? null : json.ToObjectFromJson<T[]>();
        }

        public static string ToPrettyJsonObjArrayFromTable(this object[][] table,
            Dictionary<string, JsonType> columnTypes = null, bool parseNumbers = false,
            bool nullableNumbersOk = false, bool parseBools = false, bool nullableBoolsOk = false,
            bool parseDateTimes = false, bool nullableDateTimesOk = false, 
            bool ignoreEmptyAndDupedColLabels = false, string[] validLabels = null)
        {
            // Null or whitespace output from the conversion is returned as it is; only real JSON
            // text is reformatted.
            var mangledJson = table.ToJsonObjArrayFromTable(columnTypes, parseNumbers, nullableNumbersOk, 
                parseBools, nullableBoolsOk, parseDateTimes, nullableDateTimesOk, ignoreEmptyAndDupedColLabels, validLabels);
            return string.IsNullOrWhiteSpace(mangledJson) ? mangledJson : mangledJson.ToPrettyJson();
        }

        /// <summary>
        /// Sums GuessPageNumCells over all pages; a null or empty report gives 0. Because each page
        /// is estimated as a full rectangle, the total is an estimate too.
        /// </summary>
        public static int GuessReportNumCells(this IList<object[][]> report)
        {
            if (report == null)
                return 0;

            return (report.Count == 0) ? 0 : report.Select(GuessPageNumCells).Sum();
        }

        /// <summary>
        /// Array form of the list overload above, using the same per-page estimate.
        /// </summary>
        public static int GuessReportNumCells(this object[][][] report)
        {
            if (report == null)
                return 0;

            return (report.Length == 0) ? 0 : report.Select(GuessPageNumCells).Sum();
        }

        /// <summary>
        /// Estimates the cell count as rows times the width from GuessPageNumCols. Example: 10 rows
        /// with a width guess of 4 gives 40, even if some rows are shorter.
        /// </summary>
        public static int GuessPageNumCells(this object[][] page)
        {
            if (page == null)
                return 0;
            var rows = page.Length;
            if (rows == 0)
                return 0;
            var cols = GuessPageNumCols(page);
            return cols == 0 ? 0 : rows * cols;
        }
        /// <summary>
        /// Guesses the page width by sampling rather than scanning every row: first the first row,
        /// then the last, then the middle, and only as a last resort the inner rows in order. When
        /// the first and last rows agree on a nonzero length, that length is trusted. Example:
        /// lengths {3,0,5} give max(3,0) = 3, and the middle row's 5 raises it to 5. Lengths
        /// {0,0,0,0,4,0} give 0 from every sample, so the scan of rows 1 to 4 finds 4.
        /// </summary>
        public static int GuessPageNumCols(this object[][] page)
        {
            if (page == null)
                return 0;

            var rows = page.Length;
            if (rows == 0)
                return 0;

            var leftColLen = page[0]?.Length ?? 0;
            if (rows == 1)
                return leftColLen;

            int rightColLen;
            try
            {
                rightColLen = page[rows - 1]?.Length ?? 0;
            }
            catch
            {
                rightColLen = page.Last()?.Length ?? 0;
            }
            if (leftColLen == rightColLen && leftColLen > 0)
                return leftColLen;

            if (rightColLen > leftColLen)
                leftColLen = rightColLen;

            // The middle row is sampled only when there are at least three rows, and the full scan
            // runs only when every sample was empty and there are more than three rows.
            if (rows > 2)
            {
                leftColLen = Math.Max(leftColLen, page[rows / 2]?.Length ?? 0);
                if (leftColLen == 0 && rows > 3)
                {
                    for (var r = 1; r < rows - 1; r++)
                    {
                        var len = page[r]?.Length ?? 0;
                        if (len > 0)
                        {
                            leftColLen = len;
                            break;
                        }
                    }
                }
            }

            return leftColLen;
        }

        /// <summary>
        /// Gives a rough capacity in characters for a page's JSON text, at 8 per cell, using the
        /// wider of the first and last rows. Example: 10 rows with a first row 3 wide and a last
        /// row 5 wide give 10 * 5 * 8 = 400.
        /// </summary>
        public static int GuessPageNumBytes(this object[][] page)
        {
            if (page == null)
                return 4; // as in empty

            var rows = page.Length;
            if (rows == 0)
                return 2; // as in []

            var leftColLen = page[0]?.Length ?? 1;
            var rightColLen = rows < 2 ? 1 : page.Last()?.Length ?? 1;
            var colLen = Math.Max(leftColLen, rightColLen);
            if (colLen == 0)
                colLen = 1;
            return rows * colLen * 8;
        }

        /// <summary>
        /// Builds a dictionary from keyFunc and valueFunc for each item. A null key throws unless
        /// ignoreNullKeys skips the item. On a repeated key, Throw raises an exception, KeepFirst
        /// keeps the earlier value, and any other setting lets the later item overwrite it.
        /// valueFunc runs only for items whose value is stored.
        /// </summary>
        public static Dictionary<T, U> ToDictionary<I, T, U>(
            this I[] items,
            Func<I, T> keyFunc,
            Func<I, U> valueFunc,
            DicDupeHandling dupeHandling = DicDupeHandling.Throw,
            bool ignoreNullKeys = false)
        {
            if (items == null)
                return null;

            var dic = new Dictionary<T, U>(items?.Count() ?? 0);
            foreach (var item in items)
            {
                var key = keyFunc(item);
                if (key == null)
                {
                    if (ignoreNullKeys)
                        continue;
                    throw new Exception("Key cannot be null");
                }

                if (dic.ContainsKey(key))
                {
                    if (dupeHandling == DicDupeHandling.Throw)
                        throw new Exception("Duplicate key added");
                    if (dupeHandling == DicDupeHandling.KeepFirst)
                        continue;
                }
                dic[key] = valueFunc(item);
            }

            return dic;
        }

        /// <summary>
        /// Some things come back from excel like a tags-values table
        /// where the values are an array of length=1... Unwrap in this
        /// situation...
        /// </summary>
        public static Dictionary<string, object> ToTagValuesDic(this object[][] page, bool valsAsStrings = false)
        {
            // Rows with no cells or a null first cell are dropped. The key is the first cell's
            // ToString, and the value is the second cell, or its text when valsAsStrings is set,
            // or null for a single-cell row. Repeated keys make LINQ's ToDictionary throw, and a
            // null page gives null.
            return page?.Where(r => (r?.Length ?? 0) > 0 && r[0] != null)
                .ToDictionary(
                    r => r[0].ToString(),
                    r =>
                        r.Length != 1
                            ? valsAsStrings ? r[1]?.ToString() : r[1]
                            : null);
        }

        /// <summary>
        /// Writes a report as a JSON array of page arrays, with null pages written as null. The
        /// buffer capacity is the sum of the page estimates plus one per page for the commas, and
        /// at least 2.
        /// </summary>
        public static string ToJsonArray(this object[][][] report)
        {
            if (report == null)
                return null;

            var rows = report.Length;
            if (rows == 0)
                return "[]";

            var sb = new StringBuilder(
                Math.Max(2, report.Select(p => p.GuessPageNumBytes()).Sum() + rows));

            sb.Append("[");
            for (int r = 0; r < rows; r++)
            {
                if (r > 0)
                    sb.Append(",");

                var page = report[r];
                if (page == null)
                    sb.Append("null");
                else
                    sb.Append(page.ToJsonArray());
            }
            sb.Append("]");
            return sb.ToString();
        }

        public static string ToJsonArray(this object[][] page)
        {
            if (page == null)
                return null;

            var rows = page.Length;
            if (rows == 0)
                return "[]";

            // Capacity uses the same estimate as GuessPageNumBytes. Null rows are written as null
            // and each row as a bracketed list of its own length, so ragged rows stay ragged in
            // the output.
            var leftColLen = page[0]?.Length ?? 1;
            var rightColLen = rows < 2 ? 1 : page.Last()?.Length ?? 1;
            var colLen = Math.Max(leftColLen, rightColLen);

            if (colLen == 0)
                colLen = 1;

            var capacity = rows * colLen * 8;

            if (capacity == 0)
                return "[]";

            var sb = new StringBuilder(capacity);

            sb.Append("[");
            for (int r = 0; r < rows; r++)
            {
                if (r > 0)
                    sb.Append(",");

                var row = page[r];
                if (row == null)
                {
                    sb.Append("null");
                    continue;
                }

                var cols = row.Length;
                sb.Append("[");
                for (int c = 0; c < cols; c++)
                {
                    if (c > 0)
                        sb.Append(",");

                    var val = row[c];
                    // Doubles, decimals and longs are written in the invariant culture, so a comma
                    // culture still gives JSON numbers. Decimals and longs are first turned into
                    // double, so a long beyond 2^53 loses precision.
                    var cellJson = val == null ? "null"
                        : val is double ? ((double)val).ToString(CultureInfo.InvariantCulture)
                        : val is string ? "\"" + ((string)val).JsonEncode() + "\""   
                        : val is bool ? ((bool)val) ? "true" : "false"
                        : val is decimal ? Convert.ToDouble((decimal)val).ToString(CultureInfo.InvariantCulture)
                        : val is DateTime ? "\"" + ((DateTime)val).ToIso8601String(7, true, null, false) + "\""
                        : val is long ? Convert.ToDouble((long)val).ToString(CultureInfo.InvariantCulture)
                        : val.ToString();
                    sb.Append(cellJson);
                }
                sb.Append("]");
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Writes each string JSON-encoded inside quotes and each null entry as null; an empty
        /// array gives [].
        /// </summary>
        public static string ToJsonArray(this string[] stringArray)
        {
            if (stringArray == null)
                return null;

            var cols = stringArray.Length;
            if (cols == 0)
                return "[]";

            var colContentCapacity = cols * 8;

            var sb = new StringBuilder(colContentCapacity);

            sb.Append("[");
            for (int c = 0; c < cols; c++)
            {
                if (c > 0)
                    sb.Append(",");

                var val = stringArray[c];
                if (val == null)
                {
                    sb.Append("null");
                    continue;
                }

                var cellJson = $"\"{val.JsonEncode()}\"";

                sb.Append(cellJson);
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// First row of table are headers
        /// </summary>
        public static string ToJsonObjArrayFromTable(this object[][] table,
            Dictionary<string, JsonType> columnTypes = null,
            bool parseNumbers = false, bool nullableNumbersOk = false,
            bool parseBools = false, bool nullableBoolsOk = false,
            bool parseDateTimes = false, bool nullableDateTimesOk = false, 
            bool ignoreEmptyAndDupedColLabels = false, string[] validLabels = null)
        {
            var rows = table?.Length ?? 0;
            if (rows == 0)
                return null;

            // Header text is trimmed, spaces become underscores, and double quotes go through
            // EscapeSubstring with a backslash; a null header cell becomes an empty name. Example:
            // " Unit Price " becomes Unit_Price.
            var headersList = table[0]?.Select(v => (v?.ToString()?.Trim() ?? string.Empty)
                .Replace(" ", "_").EscapeSubstring("\"", '\\')).ToList();

            // A null or empty first row gives null. Empty header names also give null unless
            // ignoreEmptyAndDupedColLabels is set, in which case those columns are left out of the
            // output.
            if (headersList == null 
                || headersList.Count == 0 
                || (!ignoreEmptyAndDupedColLabels && headersList.Any(string.IsNullOrEmpty)))
            {
                return null;
            }

            // Caller-supplied types are copied with trimmed, lower-case keys so they match headers
            // regardless of case, and the caller's dictionary is not changed. Caller keys must
            // stay distinct after trimming and lowering, since ToDictionary throws on a repeat.
            columnTypes = (columnTypes == null 
                ? null
                : columnTypes.ToDictionary(
                    kvp=>kvp.Key.Trim().ToLower(),
                    kvp=>kvp.Value)) ?? new Dictionary<string, JsonType>();
            var lowCaseHeadersList = headersList.Select(l=>l.ToLower()).ToList();
            var addedKeysSoFar = new HashSet<string>();
            // Header names are compared in lower case, so Price and price count as duplicates. A
            // repeat either ends the conversion with null or, when ignoring, is blanked so that
            // only its first column is written. Columns without a supplied type get one inferred
            // by GetColumnType.
            for (var h = 0; h < lowCaseHeadersList.Count; h++)
            {
                var header = lowCaseHeadersList[h];
                if (header == string.Empty)
                    continue;

                if (addedKeysSoFar.Contains(header))
                {
                    if (!ignoreEmptyAndDupedColLabels)
                        return null;
                    headersList[h] = lowCaseHeadersList[h] = string.Empty;
                }
                addedKeysSoFar.Add(header);
                
                if (!columnTypes.ContainsKey(header))
                {
                    columnTypes[header] =
                        GetColumnType(table, h, parseNumbers, nullableNumbersOk, parseBools, 
                            nullableBoolsOk,
                            parseDateTimes, nullableDateTimesOk);
                }
            }

            // validLabels are normalized like the headers and lowered; any header not among them
            // is blanked and its column dropped, while empty headers stay empty.
            if (validLabels != null)
            {
                var validLabelsDic = validLabels
                    .Select(v=>(v?.ToString()?.Trim().ToLower() ?? string.Empty)
                    .Replace(" ", "_").EscapeSubstring("\"", '\\')).Distinct()
                    .ToDictionary(l=>l, l => false);

                for (int h = 0; h < headersList.Count; h++)
                {
                    var hdr = lowCaseHeadersList[h];
                    if (StringExtensions.IsNotWhite(hdr) 
                        && !validLabelsDic.ContainsKey(hdr))
                    {
                        headersList[h] = lowCaseHeadersList[h] = string.Empty;
                    }
                }
            }

            var cols = headersList.Count;
            var pattern = @"""{0}"":{1}";

            // Starting buffer guess of 8 characters per cell.
            var colContentCapacity = rows * cols * 8;

            if (colContentCapacity == 0)
                return "[]";

            var sb = new StringBuilder(colContentCapacity);

            sb.Append("[");
            var rowCaptured = 0;
            // Data starts at row 1. Rows with no cells are skipped, as are rows whose every cell
            // is null, an empty string or a string starting with ExcelErrorPrefix; a row holding
            // any non-string value is kept.
            for (var r = 1; r < rows; r++)
            {
                var row = table[r];
				var rowLen = row?.Length ?? 0;;
                if (rowLen == 0)
                    continue;

                if (row.All(c => 
                {
                    if (c == null)
                        return true;
                    if (!(c is string))
                        return false;
                    var val = c.ToString();
                    return val == string.Empty || val.StartsWith(ExcelErrorPrefix);
                }))
                {
                    continue;
                }

                // rowCaptured places commas only between the objects actually written, so skipped
                // rows leave no gaps.
                if (rowCaptured > 0)
                    sb.Append(",");
                rowCaptured++;

                sb.Append("{");

                var propsCaptured = 0;
                // Cells past the header count are ignored, and a short row yields fewer
                // properties. Each property is written as "header":value through pattern, using
                // the header's original case while its type is looked up by the lower-case name.
                for (var c = 0; c < rowLen; c++)
                {
                    if (c >= cols)
                        break;

                    var header = headersList[c];

                    if (!string.IsNullOrWhiteSpace(header))
                    {
                        var colType = columnTypes[lowCaseHeadersList[c]];
                        var colVal = row[c];
                        // Leaves out null cells in number, boolean or nullable date columns, and
                        // empty strings in nullable number, boolean or date columns. Null cells in
                        // string and date columns still go through the formatting below.
                        if (colVal == null
                            && colType != JsonType.String
                            && colType != JsonType.DateTime
                            || colVal is string
                            && ((string)colVal == "")
                            && (colType == JsonType.NullableNumber
                                || colType == JsonType.NullableBoolean
                                || colType == JsonType.NullableDateTime))
                        {
                            continue; // these will be the default result of javascript Obj.new() anyway
                        }

						// Spreadsheet dates can arrive as OLE automation serial numbers, or as ISO 8601
						// text when parseDateTimes typed the column, so in date columns a double or a
						// string is turned into a DateTime before it is formatted.
						if (colVal is double && colType == JsonType.DateTime)
							colVal = DateTime.FromOADate((double)colVal);
						else if (colVal is double && colType == JsonType.NullableDateTime)
							colVal = DateTime.FromOADate((double)colVal);
						else if (colVal is string && (colType == JsonType.DateTime || colType == JsonType.NullableDateTime))
							colVal = ((string)colVal).ToDateTimeFromIso8601String();
						// A date column here expects a DateTime; any other value makes the cast throw.
						var rowCell = colType == JsonType.NullableDateTime 
							? ((DateTime?)colVal).Value.ToIso8601String()
							: (colType == JsonType.DateTime) 
								? ((DateTime)colVal).ToIso8601String() 
								: Convert.ToString(colVal, CultureInfo.InvariantCulture);

                        // String and date text is JSON-encoded inside quotes; every other kind is
                        // written bare.
                        switch (colType)
                        {
                            case JsonType.String:
                            case JsonType.DateTime:
							case JsonType.NullableDateTime:
                                rowCell = "\"" + rowCell.JsonEncode() + "\"";
                                break;
                            default:
                                // Number and boolean text is written without quotes and
                                // lower-cased, so True becomes the JSON literal true. The text is
                                // written as the invariant culture formats it, without checking
                                // that it is valid JSON.
                                rowCell = rowCell?.Trim()?.ToLower();
                                break;
                        }
                        
                        if (propsCaptured > 0)
                            sb.Append(",");
                        propsCaptured++;
                        // propsCaptured places commas only between the properties actually
                        // written, so skipped cells leave no stray comma.
                        sb.Append(pattern.Fmt(header, rowCell));
                    }
                }
                sb.Append("}");
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Infers a column's JSON kind from the data rows, starting at row 1, at position index.
        /// The has flags mark kinds that are ruled out, and the scan stops once a second kind
        /// appears or a value fits no kind. The result is String unless exactly one kind was seen
        /// and not ruled out, and a null or empty string turns it into the nullable form. Example:
        /// 1, null, 2 with nullableNumbersOk gives NullableNumber; without that flag the null rules
        /// out numbers and gives String.
        /// </summary>
        public static JsonType GetColumnType(object[][] table, int index,
            bool parseNumbers, bool nullableNumbersOk, bool parseBools, 
            bool nullableBoolsOk, bool parseDateTimes, bool nullableDateTimesOk)
        {
            if (table == null)
                return JsonType.String;

            var hasNull = false;
            var hasString = false;
            var isNumber = false;
            var hasNullableDouble = false;
            var isBool = false;
            var hasNullableBool = false;
            var isDate = false;
            var hasNullableDate = false;
            
            for (var r = 1; r < table.Length; r++)
            {
                var row = table[r];
                if (row == null)
                    continue;

                var numCols = row.Length;
                if (numCols == 0)
                    continue;

                // A row too short to reach the column counts as a null cell but, unlike a real
                // null, rules out no kind; so numbers plus short rows give NullableNumber even
                // when nullableNumbersOk is false.
                if (numCols <= index)
                {
                    hasNull = true;
                    continue;
                }

                var val = row[index];

                // A null cell rules out each kind whose nullable form is not allowed.
                if (val == null)
                {
                    hasNull = true;
                    if (!nullableNumbersOk)
                        hasNullableDouble = true;
                    if (!nullableBoolsOk)
                        hasNullableBool = true;
                    if (!nullableDateTimesOk)
                        hasNullableDate = true;
                    continue;
                }

                // The IsNumber extension makes the number test using the nullable and parse flags.
                // A number rules out bool and date, and if a bool or date was already seen the
                // column is mixed, so the scan stops.
                if (val.IsNumber(nullableNumbersOk, parseNumbers))
                {
                    isNumber = true;
                    hasNullableBool = true;
                    hasNullableDate = true;

                    if (isBool || isDate)
                        break;

                    continue;
                }

                if ((val is bool) || (nullableBoolsOk && val is bool?))
                {
                    isBool = true;
                    hasNullableDouble = true;
                    hasNullableDate = true;

                    if (isNumber || isDate)
                        break;

                    continue;
                }

                if ((val is DateTime) || (nullableDateTimesOk && val is DateTime?))
                {
                    isDate = true;
                    hasNullableDouble = true;
                    hasNullableBool = true;

                    if (isNumber || isBool)
                        break;
                        
                    continue;
                }

                var strVal = val.ToString();

                // String cells are tried as booleans only when parseBools is set, and then as ISO
                // 8601 dates only when parseDateTimes is set. An empty string is treated like a
                // null cell, and any other string falls through to the line below.
                if (val is string)
                {
                    if (parseBools && bool.TryParse(strVal, out var _))
                    {
                        isBool = true;
                        hasNullableDouble = true;
                        hasNullableDate = true;

                        if (isNumber || isDate)
                            break;

                        continue;
                    }

                    if (parseDateTimes && DateTimeExtensions.ToDateTimeFromIso8601String(strVal) > DateTime.MinValue)
                    {
                        isDate = true;
                        hasNullableBool = true;
                        hasNullableDouble = true;

                        if (isNumber || isBool)
                            break;

                        continue;
                    }

                    if (strVal == string.Empty)
                    {
                        hasNull = true;
                        if (!nullableNumbersOk)
                            hasNullableDouble = true;
                        if (!nullableBoolsOk)
                            hasNullableBool = true;
                        if (!nullableDateTimesOk)
                            hasNullableDate = true;
                        continue;
                    }
                }
                
                // A value that matched no kind, including text that did not parse, rules out every
                // kind and ends the scan.
                hasString = hasNullableDate = hasNullableBool = hasNullableDouble = true;
                
                break;
            }

            if (hasString)
                return JsonType.String;

            // Tested in the order number, bool, date; because each kind found rules out the other
            // two, at most one of them can still qualify here.
            if (isNumber && !hasNullableDouble)
                return hasNull ? JsonType.NullableNumber : JsonType.Number;
            if (isBool && !hasNullableBool)
                return hasNull ? JsonType.NullableBoolean : JsonType.Boolean;
            if (isDate && !hasNullableDate)
                return hasNull ? JsonType.NullableDateTime : JsonType.DateTime;

            return JsonType.String;
        }
        #endregion
        /// <summary>
        /// Unlike LINQ's All, this returns false for a null or empty matrix, and a null check
        /// throws ArgumentException. Cells are tested row by row, and the first failure ends the
        /// scan.
        /// </summary>
        public static bool All(this object[,] matrix, Func<object, bool> check)
        {
            if (check == null)
                throw new ArgumentException("No function provided");
            if (matrix == null || matrix.NumCells() == 0)
                return false;

            var rows = matrix.GetLength(0);
            var cols = matrix.GetLength(1);

            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < cols; c++)
                {
                    if (!check(matrix[r, c]))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Calls action once per cell with the value, the page holding it, and the page, row and
        /// column indexes. Matrices are handled first; other input is reshaped by ExpandObjArray,
        /// which may rewrite the caller's arrays, and is then routed to the report, page or row
        /// overload. A non-array value gets one call with a null page and isArray set to false.
        /// singleCellArrayVal is set only when the input holds exactly one cell.
        /// </summary>
        public static void ForEachCell(
            this object boxedArray,
            Action<object, object[][], int, int, int> action,
            out bool isArray, out object singleCellArrayVal)
        {
            // isArray starts as true, so a null input or a null action also reports true without
            // any call.
            isArray = true;
            singleCellArrayVal = null;

            if (boxedArray == null || action == null)
                return;

            var vals = boxedArray as object[,];
            if (vals != null)
            {
                if (vals.NumCells() == 1)
                    singleCellArrayVal = vals[0, 0];
                vals.ForEachCell(action, 0);
                return;
            }

            // Matrices are not expanded; expansion applies only to jagged and flat object arrays.
            boxedArray = boxedArray.ExpandObjArray();

            var report = boxedArray as object[][][];
            if (report != null)
            {
                if (report.Length == 1 && report[0]?.Length == 1 && report[0][0]?.Length == 1)
                    singleCellArrayVal = report[0][0][0];
                report.ForEachCell(action);
                return;
            }

            var page = boxedArray as object[][];
            if (page != null)
            {
                if (page.Length == 1 && page[0]?.Length == 1)
                    singleCellArrayVal = page[0][0];
                page.ForEachCell(action, 0);
                return;
            }

            var row = boxedArray as object[];
            if (row != null)
            {
                if ((row?.Length ?? 0) == 1)
                    singleCellArrayVal = row[0];
                row.ForEachCell(action, 0);
                return;
            }

            isArray = false;
            action(boxedArray, null, 0, 0, 0);
        }

        public static void ForEachCell(
            this object boxedArray,
            Action<object, object[][], int, int, int> action)
        {
            ForEachCell(boxedArray, action,
                out var _, out var _);
        }

        public static void ForEachCell(
            this object[,] matrix,
            Action<object, object[][], int, int, int> action, int pageIdx)
        {
            if (matrix == null || matrix.NumCells() == 0 || action == null)
                return;

            // The action gets a jagged copy of the matrix as its page argument, since a matrix
            // cannot be passed as object[][].
            var jagged = matrix.ToJaggedArray();

            for (var r = 0; r < matrix.GetLength(0); r++)
            {
                for (var c = 0; c < matrix.GetLength(1); c++)
                    action(matrix[r, c], jagged, pageIdx, r, c);
            }
        }

        public static void ForEachCell(
            this object[] vect,
            Action<object, object[][], int, int, int> action, int pageIdx)
        {
            if (vect == null || vect.Length == 0 || action == null)
                return;

            // A flat row is presented to the action as a one-row page, with row index 0.
            var jagged = new[] { vect };

            for (var c = 0; c < vect.Length; c++)
                action(vect[c], jagged, pageIdx, 0, c);
        }

        public static void ForEachCell(
            this object[][] page,
            Action<object, object[][], int, int, int> action,
            int pageIdx)
        {
            if (page == null || (page?.Length ?? 0) == 0 || action == null)
                return;

            // Each row goes through the two-argument ForEachCell on object, so null rows are
            // passed over and rows are reshaped by ExpandObjArray. The wrapper then replaces the
            // page, page index and row index that the inner call reports, keeping only its column
            // index.
            for (var rowIdx = 0;
                rowIdx < page.Length;
                rowIdx++)
                ForEachCell(page[rowIdx],
                    (o, a, p, r, c) => action(o, page, pageIdx, rowIdx, c));
        }

        public static void ForEachCell(
            this object[][][] report,
            Action<object, object[][], int, int, int> action)
        {
            if (report == null || report == null || report.Length == 0 || action == null)
                return;

            // Pages take the same boxed path; the wrapper keeps the page and the row and column
            // indexes from the page overload but substitutes the report's page index.
            for (var pageIdx = 0;
                pageIdx < report.Length;
                pageIdx++)
                ForEachCell(report[pageIdx],
                    (o, a, p, r, c) => action(o, a, pageIdx, r, c));
        }

        /// <summary>
        /// Works like ForEachCell but stores what updateFunc returns back into each cell, changing
        /// the caller's arrays. For a non-array value updateFunc is still called once, and its
        /// result is dropped because there is no cell to store it in.
        /// </summary>
        public static void ToEachCell(
            this object boxedArray,
            Func<object, object[][], int, int, int, object> updateFunc,
            out bool isArray, out object singleCellArrayVal)
        {
            isArray = true;
            singleCellArrayVal = null;

            if (boxedArray == null || updateFunc == null)
                return;

            var vals = boxedArray as object[,];
            if (vals != null)
            {
                if (vals.NumCells() == 1)
                    singleCellArrayVal = vals[0, 0];
                vals.ToEachCell(updateFunc, 0);
                return;
            }

            boxedArray = boxedArray.ExpandObjArray();

            var report = boxedArray as object[][][];
            if (report != null)
            {
                if (report.Length == 1 && report[0]?.Length == 1 && report[0][0]?.Length == 1)
                    singleCellArrayVal = report[0][0][0];
                report.ToEachCell(updateFunc);
                return;
            }

            var page = boxedArray as object[][];
            if (page != null)
            {
                if (page.Length == 1 && page[0]?.Length == 1)
                    singleCellArrayVal = page[0][0];
                page.ToEachCell(updateFunc, 0);
                return;
            }

            var row = boxedArray as object[];
            if (row != null)
            {
                if ((row?.Length ?? 0) == 1)
                    singleCellArrayVal = row[0];
                row.ToEachCell(updateFunc, 0);
                return;
            }

            isArray = false;
            updateFunc(boxedArray, null, 0, 0, 0);
        }

        public static void ToEachCell(
            this object boxedArray,
            Func<object, object[][], int, int, int, object> updateFunc)
        {
            ToEachCell(boxedArray, updateFunc,
                out var _, out var _);
        }

        public static void ToEachCell(
            this object[,] matrix,
            Func<object, object[][], int, int, int, object> updateFunc, int pageIdx)
        {
            if (matrix == null || matrix.NumCells() == 0 || updateFunc == null)
                return;

            // The jagged copy is taken before any update, so updateFunc sees the matrix's original
            // values in its page argument while the writes go to the matrix itself.
            var jagged = matrix.ToJaggedArray();

            for (var r = 0; r < matrix.GetLength(0); r++)
            {
                for (var c = 0; c < matrix.GetLength(1); c++)
                    matrix[r, c] = updateFunc(matrix[r, c], jagged, pageIdx, r, c);
            }
        }

        public static void ToEachCell(
            this object[] vect,
            Func<object, object[][], int, int, int, object> updateFunc, int pageIdx)
        {
            if (vect == null || vect.Length == 0 || updateFunc == null)
                return;

            // The one-row page wraps the live array, so updateFunc sees earlier cells of the row
            // already updated.
            var jagged = new[] { vect };

            for (var c = 0; c < vect.Length; c++)
                vect[c] = updateFunc(vect[c], jagged, pageIdx, 0, c);
        }

        public static void ToEachCell(
            this object[][] page,
            Func<object, object[][], int, int, int, object> updateFunc,
            int pageIdx)
        {
            if (page == null || (page?.Length ?? 0) == 0 || updateFunc == null)
                return;

            // Rows are routed as in ForEachCell, and updateFunc receives the live page, so values
            // written to earlier cells and rows are visible to later calls.
            for (var rowIdx = 0;
                rowIdx < page.Length;
                rowIdx++)
                ToEachCell(page[rowIdx],
                    (o, a, p, r, c) => updateFunc(o, page, pageIdx, rowIdx, c));
        }

        public static void ToEachCell(
            this object[][][] report,
            Func<object, object[][], int, int, int, object> updateFunc)
        {
            if (report == null || report == null || report.Length == 0 || updateFunc == null)
                return;

            for (var pageIdx = 0;
                pageIdx < report.Length;
                pageIdx++)
                ToEachCell(report[pageIdx],
                    (o, a, p, r, c) => updateFunc(o, a, pageIdx, r, c));
        }

        /// <summary>
        /// Trims a page only when the part cut away is blank: rows past shrinkToLength must be
        /// null, empty or made only of IsNullOrEmpty cells, and cells past shrinkToWidth must meet
        /// the same test in every row. It returns true, with the trimmed page in resultPage, when
        /// at least one cut happens; otherwise resultPage is the input and the result is false.
        /// Example: 5 rows where rows 3 and 4 are empty, with shrinkToLength 3, give the first 3
        /// rows.
        /// </summary>
        public static bool ShrinkIfPadded(
            this object[][] page, int shrinkToLength, int shrinkToWidth,
            out object[][] resultPage)
        {
            resultPage = page;
            var rows = page?.Length ?? 0;
            if(rows == 0 || shrinkToLength < 1 || shrinkToWidth < 1)
                return false;

            var width = page.GuessPageNumCols();

            var shrink = rows > shrinkToLength;
            var crop = width > shrinkToWidth;
            if(!(shrink || crop))
                return false;

            var result = page;
            if (shrink)
            {
                // ok to shrink if we are cutting off "right-padded" cells

                if(page.Skip(shrinkToLength)
                    .All(r=>r == null || r.Length == 0 || r.All(c=>c.IsNullOrEmpty())))
                {
                    result = page.Take(shrinkToLength).ToArray();
                }
                else shrink = false;
            }
            if (crop)
            {
                // ok to crop if we are cutting off "down-padded" cells
                if (page.All(
                    r => (r?.Length ?? 0) <= shrinkToWidth || r.Skip(shrinkToWidth).All(c => c.IsNullOrEmpty())))
                {
                    // Cropping starts from the already shortened result, so both cuts combine;
                    // rows not longer than the limit are kept as the same arrays.
                    result = result.Select(
                        r => r?.Length > shrinkToWidth ? r.Take(shrinkToWidth).ToArray() : r
                    ).ToArray();
                }
                else crop = false;
            }

            if (!(shrink || crop))
                return false;
                
            resultPage = result;
            return true;
        }

        /// <summary>
        /// Drops trailing rows that are null or hold only null cells, working from the bottom up
        /// and keeping at least minToKeep rows. A minToKeep of 0 or more also treats empty strings
        /// as null, and altNullVal adds one more blank marker, compared with == on object, that is
        /// by reference. Example: 5 rows with the last two blank and minToKeep -1 leave 3 rows;
        /// with minToKeep 4 only the last row is dropped.
        /// </summary>
        public static object[][] RemoveNullBottomRows(
            this object[][] page,
            int minToKeep = -1,
            object altNullVal = null)
        {
            var rows = page?.Length ?? 0;
            var blanksAsNull = minToKeep >= 0;
            var finalVal = page?.LastOrDefault()?.FirstOrDefault();

            // The quick exit checks only the first cell of the last row: a non-blank value there
            // keeps the page as it is, as does a minToKeep that already covers every row.
            if (rows == 0 || (finalVal != null && !(blanksAsNull && finalVal as string == string.Empty || 
                                                   altNullVal != null && finalVal == altNullVal)) || minToKeep >= rows)
                return page;   // just leave it if nothing to chop off or last value is non-blank

            var rowsToKeep = rows;
            for (var r = rows - 1; r >= 0; r--)
            {
                var row = page[r];

                if (row == null || row.All(c => c == null || (blanksAsNull && c as string == string.Empty) 
                                               || (altNullVal != null && c == altNullVal)))
                {
                    rowsToKeep--;
                    if (rowsToKeep <= minToKeep)
                        break;
                }
                else
                    break;
            }

            return rowsToKeep >= rows ? page : page.Take(rowsToKeep).ToArray();
        }

        /// <summary>
        /// Drops trailing columns that are blank in every row, using the same blank rules and
        /// minToKeep floor as RemoveNullBottomRows. The quick exit looks at the last cell of the
        /// first row and the width from GuessPageNumCols. Each row is then scanned from its end for
        /// its rightmost non-blank cell, and the furthest such position sets the width kept.
        /// Example: rows {a,null,null} and {b,c,null} keep 2 columns, giving {a,null} and {b,c}.
        /// </summary>
        public static object[][] RemoveNullRightCols(
            this object[][] page,
            int minToKeep = -1,
            object altNullVal = null)
        {
            var guessedCols = page.GuessPageNumCols();

            var blanksAsNull = minToKeep >= 0;
            var finalValRow = page?.FirstOrDefault();
            var finalVal = finalValRow?.LastOrDefault();

            // just leave it if nothing to chop off or last value is non-blank
            if (guessedCols == 0 || (finalVal != null && !(blanksAsNull && finalVal as string == string.Empty || 
                                                          altNullVal != null && finalVal == altNullVal)) || minToKeep >= guessedCols)
                return page;

            var rowsLenToKeep = minToKeep < 0 ? 0 : minToKeep;

            // now, jagged rows need checking as new page width could be 
            // determined by an isolated value that is beyond the width of
            // one or several preceeding rows.
            for (var r = 0; r < page.Length; r++)
            {
                var row = page[r];
                
                // The width guess rises to match any longer row seen, so a wide row between the
                // sampled rows still counts.
                var vals = row?.Length ?? 0;
                if (vals > guessedCols)
                    guessedCols = vals;
                
                if (vals > rowsLenToKeep)
                {
                    for (var c = vals - 1; c >= 0; c--)
                    {
                        var cell = row[c];
                        if (cell != null && (!blanksAsNull || cell as string != string.Empty)
                                         && (altNullVal == null || cell != altNullVal))
                        {
                            if (c < rowsLenToKeep)
                                break;
                            rowsLenToKeep = c + 1;
                            break;
                        }
                    }
                }
                // Once some row needs the full width nothing can be cut, so the original page is
                // returned at once.
                if (rowsLenToKeep >= guessedCols)
                    return page;
            }

            if (rowsLenToKeep < guessedCols)
            {
                // Every row is cut with Take into a new array, so rows already shorter than the
                // kept width keep their length, and null rows stay null.
                return page.Select(r => r == null
                        ? null
                        : r.Take(rowsLenToKeep)?.ToArray())
                    .ToArray();
            }
            return page;
        }

        /// <summary>
        /// Trims trailing blank cells from one row, keeping at least minToKeep cells and using the
        /// same blank rules as the page version. Example: {1,null,""} with minToKeep 0 gives {1},
        /// and with minToKeep 2 gives {1,null}. A row of only blanks keeps its first cell.
        /// </summary>
        public static object[] RemoveNullRightCols(
            this object[] row,
            int minToKeep = -1,
            object altNullVal = null)
        {
            var cols = row?.Length ?? 0;
            if (cols == 0)
                return row;

            var blanksAsNull = minToKeep >= 0;

            if (minToKeep >= cols)
                return row;

            var finalVal = row.LastOrDefault();
            if (finalVal != null && !(blanksAsNull && finalVal as string == string.Empty
                || altNullVal != null && finalVal == altNullVal)) 
                return row;   // just leave it if last value is non-blank

            var numToKeep = cols;
            for (var c = cols - 1; c >= 0; c--)
            {
                if (c < minToKeep)
                    return row.Take(c + 1).ToArray();

                var val = row[c];

                if (val == null || (blanksAsNull && val as string == string.Empty)
                    || (altNullVal != null && val == altNullVal))
                {
                    continue;
                }

                return row.Take(c + 1).ToArray();
            }

            return row.Take(1).ToArray();
        }
    }
}
