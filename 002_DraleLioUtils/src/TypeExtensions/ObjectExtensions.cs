/*
 * Converts arbitrary .NET values and arrays into a small set of cell values (double, bool, string,
 * or whatever a string checker returns), compares two values for difference, tests whether a value
 * is a number, and builds a hash of a call's arguments. ToExcelVals picks a branch from the
 * runtime type and array shape (rectangular matrix, flat array, jagged page, jagged report) and
 * maps each element through ToExcelVal. ToExcelParamsHash runs a value through ToExcelVals, writes
 * each cell as text with GetParamAsStringForHash, separates the pieces with Delimiter, and hashes
 * the joined string. IsNumber relies on the two numeric type tables. IsDiff compares a pair of
 * values by their shared type and otherwise falls back to comparing their text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;



using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.TypeExtensions {
    /// <summary>
    /// Holds no mutable state: only the Delimiter constant and two type tables that are filled once
    /// when the type is initialized, then only read.
    /// </summary>
    public static class ObjectExtensions {
        /// <summary>
        /// Appended after each value when argument text is built for hashing, so neighbouring
        /// values cannot run together. Without it, cells "1","23" and cells "12","3" would both
        /// give "123" and the same hash.
        /// </summary>
        private const string Delimiter = "<!div#!>";

        /// <summary>
        /// Runtime types that IsNumber accepts as numeric without parsing. Lookups use ContainsKey,
        /// so only the keys matter. A type added here makes both IsNumber overloads return true for
        /// values of that type.
        /// </summary>
        private static readonly Dictionary<Type, bool> _numericTypes = new Dictionary<Type, bool> {
            {typeof (double), false},
            {typeof (float), false},
            {typeof (decimal), false},
            {typeof (int), false},
            {typeof (uint), false},
            {typeof (long), false},
            {typeof (ulong), false},
            {typeof (short), false},
            {typeof (ushort), false},
            {typeof (byte), false},
            {typeof (sbyte), false}
        };

        /// <summary>
        /// Nullable numeric types, checked after _numericTypes in both IsNumber overloads. A match
        /// returns the caller's nullablesOk flag rather than a plain true.
        /// </summary>
        private static readonly Dictionary<Type, bool> _nullableNumericTypes = new Dictionary<Type, bool> {
            {typeof (double?), false},
            {typeof (float?), false},
            {typeof (decimal?), false},
            {typeof (int?), false},
            {typeof (uint?), false},
            {typeof (long?), false},
            {typeof (ulong?), false},
            {typeof (short?), false},
            {typeof (ushort?), false},
            {typeof (byte?), false},
            {typeof (sbyte?), false}
        };

        /// <summary>
        /// Returns true when the two values should count as different. Doubles, decimals and floats
        /// are compared within maxAbsDiffToIgnore. Object arrays are compared by shape through
        /// ArrayExtensions.IsDiff. Anything else, including pairs of different types, is compared
        /// by its ToString text.
        /// </summary>
        public static bool IsDiff(this object obj1, object obj2, double maxAbsDiffToIgnore = DoubleExtensions.Epsilon) {
            // Two nulls are treated as equal, so no difference is reported.
            if (obj1 == null && obj2 == null) {
                return false;
            }
            // XOR is true when exactly one side is null, which is always a difference. Past this
            // line both sides are non-null, so the casts and ToString calls below cannot meet
            // null.
            if (obj1 == null ^ obj2 == null) {
                return true;
            }

            // Each typed branch fires only when both sides box the same type. A double 1.0 beside
            // an int 1 skips every branch and reaches the text comparison at the end, where "1" ==
            // "1", so the pair counts as not different.
            if (obj1 is double && obj2 is double) {
                var d1 = (double)obj1;
                var d2 = (double)obj2;
                // Floating-point values are compared through AlmostEquals with the caller's
                // tolerance rather than exact equality, so rounding noise below the tolerance is
                // not reported as a change.
                return !d1.AlmostEquals(d2, maxAbsDiffToIgnore);
            }
            // String != is an ordinal, case-sensitive comparison, so "A" and "a" count as
            // different.
            if (obj1 is string && obj2 is string) {
                var s1 = (string)obj1;
                var s2 = (string)obj2;
                return s1 != s2;
            }
            if (obj1 is bool && obj2 is bool) {
                var b1 = (bool)obj1;
                var b2 = (bool)obj2;
                return b1 != b2;
            }
            if (obj1 is double? && obj2 is double?) {
                var d1 = (double?)obj1;
                var d2 = (double?)obj2;
                return !d1.Value.AlmostEquals(d2.Value, maxAbsDiffToIgnore);
            }
            if (obj1 is DateTime && obj2 is DateTime) {
                var d1 = (DateTime)obj1;
                var d2 = (DateTime)obj2;
                return d1 != d2;
            }
            // Integers are compared exactly; no tolerance applies.
            if (obj1 is int && obj2 is int) {
                var i1 = (int)obj1;
                var i2 = (int)obj2;
                return i1 != i2;
            }
            // Decimals use the same double tolerance through the decimal overload of AlmostEquals.
            if (obj1 is decimal && obj2 is decimal) {
                var d1 = (decimal)obj1;
                var d2 = (decimal)obj2;
                return !d1.AlmostEquals(d2, maxAbsDiffToIgnore);
            }
            if (obj1 is decimal? && obj2 is decimal?) {
                var d1 = (decimal?)obj1;
                var d2 = (decimal?)obj2;
                return !d1.Value.AlmostEquals(d2.Value, maxAbsDiffToIgnore);
            }
            // Floats are compared with the caller's tolerance, like doubles.
            if (obj1 is float && obj2 is float) {
                var f1 = (float)obj1;
                var f2 = (float)obj2;
                return !f1.AlmostEquals(f2, maxAbsDiffToIgnore);
            }
            if (obj1 is float? && obj2 is float?) {
                var f1 = (float?)obj1;
                var f2 = (float?)obj2;
                return !((float)f1).AlmostEquals((float)f2, maxAbsDiffToIgnore);
            }
            // Rectangular object matrices are tested before ExpandObjArray runs, so they are
            // compared in their two-dimensional form.
            var objMtrx1  = obj1 as object[,];
            var objMtrx2  = obj2 as object[,];
            if (objMtrx1 != null && objMtrx2 != null) {
                // The matrix comparison is passed DoubleExtensions.Epsilon as its tolerance.
                return ArrayExtensions.IsDiff(objMtrx1, objMtrx2, DoubleExtensions.Epsilon);
            }
            // Both sides pass through ExpandObjArray before the jagged shape tests, so those tests
            // see its result rather than the raw argument.
            obj1 = obj1.ExpandObjArray();
            obj2 = obj2.ExpandObjArray();
            // The order report, then page, then flat array matters. Array covariance makes an
            // object[][][] also an object[][] and an object[], so testing the flatter shapes first
            // would capture deeper arrays with the wrong overload.
            var objRpt1  = obj1 as object[][][];
            var objRpt2  = obj2 as object[][][];
            if (objRpt1 != null && objRpt2 != null) {
                return ArrayExtensions.IsDiff(objRpt1, objRpt2, DoubleExtensions.Epsilon);
            }
            var objPg1  = obj1 as object[][];
            var objPg2  = obj2 as object[][];
            if (objPg1 != null && objPg2 != null) {
                return ArrayExtensions.IsDiff(objPg1, objPg2, DoubleExtensions.Epsilon);
            }
            var objArr1  = obj1 as object[];
            var objArr2  = obj2 as object[];
            if (objArr1 != null && objArr2 != null) {
                return ArrayExtensions.IsDiff(objArr1, objArr2, DoubleExtensions.Epsilon);
            }
            // Last resort for any other pair, including mixed types. For example, a double 2.5 and
            // the string "2.5" both print as "2.5" under the same culture, so they count as not
            // different.
            return obj1.ToString() != obj2.ToString();
        }

        /// <summary>
        /// Inverts the caller's equality delegate. A null delegate makes the call throw
        /// NullReferenceException.
        /// </summary>
        public static bool IsDiff<T>(this T instance1, T instance2, Func<T, T, bool> equalityComparer) {
            return !equalityComparer(instance1, instance2);
        }

        /// <summary>
        /// True only for null or the empty string. A whitespace string, an empty array or any other
        /// object gives false, because "as string" yields null for non-strings and null is not
        /// equal to string.Empty.
        /// </summary>
        public static bool IsNullOrEmpty(this object obj) {
            if (obj == null) {
                return true;
            }
            var objStr = obj as string;
            return objStr == string.Empty;
        }

        /// <summary>
        /// Decides whether a value can be treated as a number. It checks table membership first,
        /// then the nullable table, and finally, if parse is true, tries double.TryParse on the
        /// value's text.
        /// </summary>
        public static bool IsNumber(this object obj, bool nullablesOk = true, bool parse = true) {
            // Null is never a number, whatever the flags say.
            if (obj == null) {
                return false;
            }

            // GetType gives the runtime type of the boxed value, which is the key looked up in the
            // tables.
            var objType = obj.GetType();
            if (_numericTypes.ContainsKey(objType)) {
                return true;
            }
            // Strings skip this lookup and go on to the parse step.
            if (objType != typeof(string) && _nullableNumericTypes.ContainsKey(objType)) {
                return nullablesOk;
            }
            double output;
            // Any object's text is parsed, not just strings. "3.5" gives true when parse is true
            // and false when it is false. double.TryParse uses the current culture, so whether
            // "3,5" counts depends on that culture.
            return (parse && double.TryParse(obj.ToString(), out output));
        }

        /// <summary>
        /// Same decision as the overload above, but it also returns the value as a double through
        /// dblVal. dblVal is 0 whenever the value is not a number or its text cannot be parsed.
        /// </summary>
        public static bool IsNumber(this object obj, out double dblVal, bool nullablesOk = true, bool parse = true) {
            // dblVal is set before the null check because an out parameter must be assigned on
            // every path. A boxed double is taken directly, and anything else starts at 0.
            var isDbl = obj is double;
            dblVal = isDbl ? (double)obj : 0;
            if (obj == null) {
                return false;
            }

            var objType = obj.GetType();
            if (_numericTypes.ContainsKey(objType)) {
                if (!isDbl) {
                    // Non-double numerics are converted by a text round trip. An int 7 becomes "7"
                    // and then 7.0. ToString and TryParse both use the current culture, so a
                    // decimal 1.5 parses back to 1.5. The TryParse result is ignored because the
                    // type is already known to be numeric.
                    double.TryParse(obj.ToString(), out dblVal);
                }
                return true;
            }
            if (objType != typeof(string) && _nullableNumericTypes.ContainsKey(objType)) {
                // dblVal is filled only when nullables are accepted. Otherwise it stays at its
                // preset value and the method returns false.
                if (nullablesOk && !isDbl) {
                    double.TryParse(obj.ToString(), out dblVal);
                }
                return nullablesOk;
            }
            // On a failed parse TryParse sets dblVal to 0. When parse is false the call is skipped
            // and dblVal keeps its preset 0, so "abc" gives false with 0 either way.
            return (parse && double.TryParse(obj.ToString(), out dblVal));
        }

        /// <summary>
        /// Produces a hash string for a value by converting it with ToExcelVals, writing each
        /// cell's text followed by Delimiter, and passing the joined text to MD5Hash.
        /// largeArrayArgSupplement is added to the header of any nested array with more than 100
        /// cells. log, if given, receives a diagnostic line, and any exception it throws is
        /// swallowed.
        /// </summary>
        public static string ToExcelParamsHash(this object obj, string largeArrayArgSupplement = null, Func<string, object> stringChecker = null, Action<string> log = null) {
            // The hash is taken over the converted values, so inputs that convert alike hash
            // alike. An int 1 and a double 1.0 both become the double 1.0 and give the same hash.
            var enhObj = obj.ToExcelVals(stringChecker);
            // When conversion yields null (for example, a null input), the result is an empty
            // string rather than a hash.
            if (enhObj == null) {
                if (log != null) {
                    // The log call is wrapped in try/catch so that a failing logger cannot turn a
                    // hash request into an exception.
                    try {
                        log($"vals is null in ToExcelParamsHash for obj = {obj?.ToString() ?? "<null>"}");
                    }
                    catch {
                        // ignored
                    }
                }
                return string.Empty;
            }
            // The cell count is used only to size the StringBuilder. A scalar keeps the default of
            // 1, and each array shape has its own way of estimating its cell count.
            var numCells = 1;
            var enhMtrx = enhObj as object[,];
            if (enhMtrx != null) {
                numCells = enhMtrx.NumCells();
            }
            else {
                var enhRpt = enhObj as object[][][];
                if (enhRpt != null) {
                    numCells = enhRpt.GuessReportNumCells();
                }
                else {
                    var enhPg = enhObj as object[][];
                    if (enhPg != null) {
                        numCells = enhPg.GuessPageNumCells();
                    }
                    else {
                        var enhArr = enhObj as object[];
                        if (enhArr != null) {
                            numCells = enhArr.Length;
                        }
                    }
                }
            }
            // Reserves about 50 characters per cell. A 10 by 3 matrix reserves 1500. Math.Max
            // keeps the capacity at least 1 when the count is 0.
            var sb = new System.Text.StringBuilder(Math.Max(1, numCells * 50));
            // ForEachCell calls the lambda for each cell it visits. The position arguments are
            // ignored, so only the order of visits and each cell's text affect the hash.
            enhObj.ForEachCell(
                (o, arr, sheetIndex, i, j) => {
                    // A cell that itself holds an array is written in compact form (its shape, its
                    // cell count, and at most 100 values) by GetParamAsStringForHash.
                    sb.Append(GetParamAsStringForHash(o, largeArrayArgSupplement, stringChecker));
                }
            );
            var valsString = sb.ToString();
            // The full text is hashed before any truncation, so the 1000-character cut below
            // affects only the log line.
            var hash = valsString.MD5Hash(false);
            if (log != null) {
                try {
                    // Long argument text is cut to its first 1000 characters plus "..." to keep
                    // log lines bounded.
                    if (valsString.Length > 1000) {
                        valsString = valsString.Substring(0, 1000) + "...";
                    }
                    // Delimiter is swapped for "|" so the logged values are easy to read. This
                    // replacement affects only the log text, never the hash.
                    log($"ToExcelParamsHash = {hash}; Obj vals string = {valsString.Replace(Delimiter, "|")}");
                }
                catch {
                    // ignored
                }
            }
            return hash;
        }

        /// <summary>
        /// Writes one cell's value as text for hashing. A nested matrix or jagged array gets a
        /// header with its shape marker and cell count, followed by at most 100 converted values. A
        /// scalar is written as its ToString text. Each value is followed by Delimiter.
        /// </summary>
        private static string GetParamAsStringForHash(object val, string largeArrayArgSupplement, Func<string, object> stringChecker) {
            // A null cell writes only the delimiter, so a null still takes up a slot in the text
            // and shifts what follows.
            if (val == null) {
                return Delimiter;
            }
            // Cap on how many values of a nested array are written. Larger arrays are told apart
            // only through their count and largeArrayArgSupplement in the header.
            var strMax = 100;
            var rng = val as object[,];
            if (rng!=null) {
                var numCells = rng.NumCells();
                // An empty matrix writes its header and one delimiter and skips conversion.
                if (numCells == 0) {
                    return "[,](0):<!div#!>";
                }
                // The nested matrix is converted by ToExcelVals before printing, so its values are
                // written in the same converted form as top-level values. Its dimensions do not
                // change, so numCells still applies.
                rng = rng.ToExcelVals(stringChecker)  as object[,];
                // A one-cell matrix writes its single value directly after the header. A null
                // value prints as empty text.
                if (numCells==1) {
                    return $"[,](1):{rng[0, 0]?.ToString()}{Delimiter}";
                }
                // Capacity is min(100, cells) × 50 characters. A 500-cell matrix reserves 5000.
                var sb = new System.Text.StringBuilder(Math.Max(1,Math.Min(strMax,numCells)) * 50);
                // Header example: a 200-cell matrix with supplement "X" writes "[,](200|X):". A
                // 30-cell matrix writes "[,](30):" with no supplement, since it stays under the
                // cap.
                sb.Append($"[,]({numCells}{(numCells > strMax ? "|" + largeArrayArgSupplement : "")}):");
                // c counts values written across all rows, so the 100-value cap applies to the
                // whole matrix rather than to each row.
                var c = 0;
                for (var i = 0; i < rng.NumRows(); i++) {
                    for (var j = 0; j < rng.NumColumns(); j++) {
                        sb.Append(rng[i, j]?.ToString() + Delimiter);
                        c++;
                        // The inner break stops the row, and the matching check after the inner
                        // loop stops the row loop too, so exactly 100 values are written once the
                        // cap is reached.
                        if (c >= strMax) { break; }
                    }
                    if (c >= strMax) { break; }
                }
                return sb.ToString();
            }
            // Starts from the report marker. A page or a flat array replaces the marker below, so
            // the header still records the shape that was passed in.
            var fmtStr = "[][][]({0}{1}):";
            var rpt=val as object[][][];
            if (rpt==null) {
                var page=val as object[][];
                if (page!=null) {
                    fmtStr = "[][]({0}{1}):";
                    // A page is wrapped as a one-page report, so a single loop handles all jagged
                    // shapes while the header keeps the "[][]" marker.
                    rpt=new[] { page };
                }
            }
            if (rpt==null) {
                var arr=val as object[];
                if (arr!=null) {
                    fmtStr = "[]({0}{1}):";
                    // A flat array becomes a report with one page holding one row. For example, a
                    // 3-element array gives the header "[](3):".
                    rpt=new[] {new[] { arr } };
                }
            }
            // Non-array values skip this block and fall through to the plain ToString at the end.
            if (rpt != null) {
                // GuessReportNumCells supplies the count used in the header and for the
                // single-cell and zero-cell shortcuts.
                var numCells = rpt.GuessReportNumCells();
                // Fmt fills the {0} slot with the count and the {1} slot with "|" plus the
                // supplement, but only when the count exceeds 100.
                fmtStr = fmtStr.Fmt(numCells, numCells > strMax ? "|" + largeArrayArgSupplement : "");
                // An empty array such as new object[0] writes "[](0):" and one delimiter.
                if (numCells == 0) {
                    return fmtStr + Delimiter;
                }
                // As with matrices, the nested values are converted before they are written.
                rpt = rpt.ToExcelVals(stringChecker)  as object[][][];
                if (numCells==1) {
                    // With one cell, the first element of the first non-empty row is written,
                    // even if leading inner arrays are empty or null. A null there prints as
                    // empty text.
                    return $"{fmtStr}{rpt?.Where(pg => pg != null).SelectMany(pg => pg).FirstOrDefault(r => r?.Length > 0)?[0]}{Delimiter}";
                }
                // Capacity is reserved the same way as for matrices: min(100, cells) × 50
                // characters.
                var sb = new System.Text.StringBuilder(Math.Max(1,Math.Min(strMax,numCells)) * 50);
                sb.Append(fmtStr);
                var c = 0;
                for (var i = 0; i < rpt.Length; i++) {
                    var pg = rpt[i];
                    // Null pages and null rows count as length 0, so they are skipped without
                    // writing anything or advancing the cap counter.
                    for (var j = 0; j < (pg?.Length ?? 0); j++) {
                        var arr = pg[j];
                        for (var k = 0; k < (arr?.Length ?? 0); k++) {
                            sb.Append(arr[k]?.ToString() + Delimiter);
                            c++;
                            // The three nested breaks share c, so the walk stops after the 100th
                            // value across all pages and rows.
                            if (c >= strMax) { break; }
                        }
                        if (c >= strMax) { break; }
                    }
                    if (c >= strMax) { break; }
                }
                return sb.ToString();
            }
            // Scalars write their ToString text followed by the delimiter. A double therefore
            // hashes by its current-culture text.
            return val.ToString() + Delimiter;
        }

        /// <param name="stringChecker"> convert string to object - this allows other types to be returned, like an error type or missing arg indicator. </param>
        public static object ToExcelVals(this object obj, Func<string, object> stringChecker = null, bool updateInPlace = false) {
            // Converts a value or array into cell values. Null gives null. A dictionary is first
            // turned into rows. A non-array value goes through ToExcelVal. Arrays are dispatched
            // on their element type, found by substring tests on the lowercased type name, and on
            // their shape. Most paths return a new object array of converted values. An object
            // array that needs no conversion, or an array type no branch recognizes, is returned
            // as the same instance. With updateInPlace, object and string arrays are changed
            // inside the existing array.
            if (obj == null) {
                return null;
            }
            // A dictionary is replaced by the result of ToExcelRows. The loop below makes up to 10
            // attempts, pausing 50 ms after each exception, so repeated failures add at most about
            // half a second. If every attempt throws, obj is still the dictionary and continues as
            // a non-array value.
            if (obj is IDictionary dict) {
                //on some machines these always seem to result in an update error because the size of the underlying items have changed during the enumeration.
                for (var i = 0; i < 10; i++) {
                    try {
                        obj = dict.ToExcelRows(stringChecker);
                        break;
                    }
                    catch {
                        System.Threading.Thread.Sleep(50);
                    }
                }
            }
            // The type is read after the dictionary step, so the shape tests see the converted
            // rows rather than the dictionary.
            var type = obj.GetType();
            if (!type.IsArray) {
                // The checker is wrapped so that it applies only when the runtime type name
                // contains "str". For a string, "String" matches and stringChecker's result is
                // returned. Other scalars pass through ToExcelVal unchanged by the checker.
                return ToExcelVal(obj, o => stringChecker != null && type.Name.ToLower().Contains("str") ? stringChecker(o?.ToString()) : o);
            }
            // Dispatch uses the lowercased Name of the array type. For example, "Object[,]"
            // contains "obj" and "Double[]" contains "doub".
            var arrType = type.Name.ToLower();
            if (arrType.Contains("obj")) {
                var mtrx = obj as object[,];
                if (mtrx!=null) {
                    // With updateInPlace the existing matrix's cells are converted first, and a
                    // converted copy is still returned from the line below.
                    if (updateInPlace) {
                        mtrx.ReplaceInPlace(o => o.ToExcelVal(stringChecker));
                    }
                    else if (!mtrx.HasNonExcelVal(stringChecker)) {
                        return obj;
                    }
                    return mtrx.ToObjectMatrix(o=>o.ToExcelVal(stringChecker));
                }
                // ExpandObjArray runs before the jagged shape tests, and those tests see its
                // result.
                obj = obj.ExpandObjArray();
                // The report is tested before the page and the flat array because of array
                // covariance: an object[][][] is also an object[][] and an object[].
                var rpt = obj as object[][][];
                if (rpt!=null) {
                    if (updateInPlace) {
                        rpt.ReplaceInPlace(o => o.ToExcelVal(stringChecker));
                    }
                    else if (!rpt.HasNonExcelVal(stringChecker)) {
                        return obj;
                    }
                    return rpt.ToObjectReport(o => o.ToExcelVal(stringChecker));
                }
                var pg = obj as object[][];
                if (pg != null) {
                    if (updateInPlace) {
                        pg.ReplaceInPlace(o => o.ToExcelVal(stringChecker));
                    }
                    else if (!pg.HasNonExcelVal(stringChecker)) {
                        return obj;
                    }
                    return pg.ToObjectPage(o=>o.ToExcelVal(stringChecker));
                }
                var arr = obj as object[];
                if (arr != null) {
                    if (updateInPlace) {
                        arr.ReplaceInPlace(o => o.ToExcelVal(stringChecker));
                    }
                    else if (!arr.HasNonExcelVal(stringChecker)) {
                        return obj;
                    }
                    return arr.ToObjectArray(o => o.ToExcelVal(stringChecker));
                }
                // An object array of any other shape, such as object[,,], is returned unconverted.
                return obj;
            }
            // String arrays are converted only through the checker. sc turns each checker result
            // back into a string. When no checker is given, sc stays null and is passed on as is.
            if (arrType.Contains("str")) {
                Func<string, string> sc = null;
                if (stringChecker != null) {
                    sc = s => stringChecker(s)?.ToString();
                }
                var mtrx = obj as string[,];
                if (mtrx!=null) {
                    if (updateInPlace) {
                        // With updateInPlace the string array itself is changed and returned.
                        // Otherwise obj becomes a new object array built from it.
                        mtrx.ReplaceInPlace(sc);
                    }
                    else {
                        obj = mtrx.ToObjectMatrix(sc);
                    }
                }
                else {
                    var rpt = obj as string[][][];
                    if (rpt != null) {
                        if (updateInPlace) {
                            rpt.ReplaceInPlace(sc);
                        }
                        else {
                            obj = rpt.ToObjectReport(sc);
                        }
                    }
                    else {
                        var pg = obj as string[][];
                        if (pg != null) {
                            if (updateInPlace) {
                                pg.ReplaceInPlace(sc);
                            }
                            else {
                                obj = pg.ToObjectPage(sc);
                            }
                        }
                        else {
                            var arr = obj as string[];
                            if (arr != null) {
                                if (updateInPlace) {
                                    arr.ReplaceInPlace(sc);
                                }
                                else {
                                    obj = arr.ToObjectArray(sc);
                                }
                            }
                        }
                    }
                }
                // A string array of a shape not listed above is returned as it came.
                return obj;
            }
            // Nullable element arrays have a generic Name: a double?[] is named "Nullable`1[]".
            // The element type is therefore read from FullName, which contains "System.Double".
            var isNullable = arrType.Contains("nulla");
            if (isNullable) { 
                arrType = type.FullName.ToLower();
            }
            if (!isNullable) {
                // "sing" matches Single, the runtime name of float. The double shapes are tried
                // first, and then the float shapes.
                if (arrType.Contains("doub") || arrType.Contains("sing") || arrType.Contains("floa")) {
                    // Numeric arrays are never returned as the same instance. Each branch builds a
                    // new object array with ToExcelVal applied to every element.
                    var mtrx = obj as double[,];
                    if (mtrx != null) {
                        obj = mtrx.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rpt = obj as double[][][];
                        if (rpt != null) {
                            obj = rpt.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pg = obj as double[][];
                            if (pg != null) {
                                obj = pg.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arr = obj as double[];
                                if (arr != null) {
                                    obj = arr.ToObjectArray(o => o.ToExcelVal());
                                }
                                else {
                                    var mtrxf = obj as float[,];
                                    if (mtrxf != null) {
                                        obj = mtrxf.ToObjectMatrix(o => o.ToExcelVal());
                                    }
                                    else {
                                        var rptf = obj as float[][][];
                                        if (rptf != null) {
                                            obj = rptf.ToObjectReport(o => o.ToExcelVal());
                                        }
                                        else {
                                            var pgf = obj as float[][];
                                            if (pgf != null) {
                                                obj = pgf.ToObjectPage(o => o.ToExcelVal());
                                            }
                                            else {
                                                var arrf = obj as float[];
                                                if (arrf != null) {
                                                    obj = arrf.ToObjectArray(o => o.ToExcelVal());
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (arrType.Contains("decim")) {
                    // Decimal arrays become object arrays of doubles through ToExcelVal.
                    var mtrx = obj as decimal[,];
                    if (mtrx != null) {
                        obj = mtrx.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rpt = obj as decimal[][][];
                        if (rpt != null) {
                            obj = rpt.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pg = obj as decimal[][];
                            if (pg != null) {
                                obj = pg.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arr = obj as decimal[];
                                if (arr != null) {
                                    obj = arr.ToObjectArray(o => o.ToExcelVal());
                                }
                            }
                        }
                    }
                }
                else if (arrType.Contains("bool")) {
                    // Bool arrays become object arrays holding the same bool values.
                    var mtrx = obj as bool[,];
                    if (mtrx != null) {
                        obj = mtrx.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rpt = obj as bool[][][];
                        if (rpt != null) {
                            obj = rpt.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pg = obj as bool[][];
                            if (pg != null) {
                                obj = pg.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arr = obj as bool[];
                                if (arr != null) {
                                    obj = arr.ToObjectArray(o => o.ToExcelVal());
                                }
                            }
                        }
                    }
                }
                else if (arrType.Contains("int") || arrType.Contains("lon") || arrType.Contains("shor")) {
                    // "int" also matches Int16, Int64, UInt32 and UInt64, so this branch covers
                    // every integer width. It tries int, long, short, uint, ulong and ushort in
                    // turn, each in matrix, report, page and array form.
                    var mtrxInt = obj as int[,];
                    if (mtrxInt != null) {
                        obj = mtrxInt.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rptInt = obj as int[][][];
                        if (rptInt != null) {
                            obj = rptInt.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pgInt = obj as int[][];
                            if (pgInt != null) {
                                obj = pgInt.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arrInt = obj as int[];
                                if (arrInt != null) {
                                    obj = arrInt.ToObjectArray(o => o.ToExcelVal());
                                }
                                else {
                                    // Long values are converted to double by ToExcelVal.
                                    var mtrxLng = obj as long[,];
                                    if (mtrxLng != null) {
                                        obj = mtrxLng.ToObjectMatrix(o => o.ToExcelVal());
                                    }
                                    else {
                                        var rptLng = obj as long[][][];
                                        if (rptLng != null) {
                                            obj = rptLng.ToObjectReport(o => o.ToExcelVal());
                                        }
                                        else {
                                            var pgLng = obj as long[][];
                                            if (pgLng != null) {
                                                obj = pgLng.ToObjectPage(o => o.ToExcelVal());
                                            }
                                            else {
                                                var arrLng = obj as long[];
                                                if (arrLng != null) {
                                                    obj = arrLng.ToObjectArray(o => o.ToExcelVal());
                                                }
                                                else {
                                                    // Short arrays are tried after the int and long
                                                    // shapes.
                                                    var mtrxShInt = obj as short[,];
                                                    if (mtrxShInt != null) {
                                                        obj = mtrxShInt.ToObjectMatrix(o => o.ToExcelVal());
                                                    }
                                                    else {
                                                        var rptShInt = obj as short[][][];
                                                        if (rptShInt != null) {
                                                            obj = rptShInt.ToObjectReport(o => o.ToExcelVal());
                                                        }
                                                        else {
                                                            var pgShInt = obj as short[][];
                                                            if (pgShInt != null) {
                                                                obj = pgShInt.ToObjectPage(o => o.ToExcelVal());
                                                            }
                                                            else {
                                                                var arrShInt = obj as short[];
                                                                if (arrShInt != null) {
                                                                    obj = arrShInt.ToObjectArray(o => o.ToExcelVal());
                                                                }
                                                                else {
                                                                    // Unsigned shapes follow the signed ones.
                                                                    var mtrxUint = obj as uint[,];
                                                                    if (mtrxUint != null) {
                                                                        obj = mtrxUint.ToObjectMatrix(o => o.ToExcelVal());
                                                                    }
                                                                    else {
                                                                        var rptUint = obj as uint[][][];
                                                                        if (rptUint != null) {
                                                                            obj = rptUint.ToObjectReport(o => o.ToExcelVal());
                                                                        }
                                                                        else {
                                                                            var pgUint = obj as uint[][];
                                                                            if (pgUint != null) {
                                                                                obj = pgUint.ToObjectPage(o => o.ToExcelVal());
                                                                            }
                                                                            else {
                                                                                var arrUint = obj as uint[];
                                                                                if (arrUint != null) {
                                                                                    obj = arrUint.ToObjectArray(o => o.ToExcelVal());
                                                                                }
                                                                                else {
                                                                                    // ulong arrays are converted to double element by
                                                                                    // element through ToExcelVal.
                                                                                    var mtrxLgUint = obj as ulong[,];
                                                                                    if (mtrxLgUint != null) {
                                                                                        obj = mtrxLgUint.ToObjectMatrix(o => o.ToExcelVal());
                                                                                    }
                                                                                    else {
                                                                                        var rptLgUint = obj as ulong[][][];
                                                                                        if (rptLgUint != null) {
                                                                                            obj = rptLgUint.ToObjectReport(o => o.ToExcelVal());
                                                                                        }
                                                                                        else {
                                                                                            var pgLgUint = obj as ulong[][];
                                                                                            if (pgLgUint != null) {
                                                                                                obj = pgLgUint.ToObjectPage(o => o.ToExcelVal());
                                                                                            }
                                                                                            else {
                                                                                                var arrLgUint = obj as ulong[];
                                                                                                if (arrLgUint != null) {
                                                                                                    obj = arrLgUint.ToObjectArray(o => o.ToExcelVal());
                                                                                                }
                                                                                                else {
                                                                                                    // ushort arrays are the last integer type tried.
                                                                                                    var mtrxSh = obj as ushort[,];
                                                                                                    if (mtrxSh != null) {
                                                                                                        obj = mtrxSh.ToObjectMatrix(o => o.ToExcelVal());
                                                                                                    }
                                                                                                    else {
                                                                                                        var rptSh = obj as ushort[][][];
                                                                                                        if (rptSh != null) {
                                                                                                            obj = rptSh.ToObjectReport(o => o.ToExcelVal());
                                                                                                        }
                                                                                                        else {
                                                                                                            var pgSh = obj as ushort[][];
                                                                                                            if (pgSh != null) {
                                                                                                                obj = pgSh.ToObjectPage(o => o.ToExcelVal());
                                                                                                            }
                                                                                                            else {
                                                                                                                var arrSh = obj as ushort[];
                                                                                                                if (arrSh != null) {
                                                                                                                    obj = arrSh.ToObjectArray(o => o.ToExcelVal());
                                                                                                                }
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (arrType.Contains("datet")) {
                    // DateTime arrays become OLE Automation date numbers. 31 Dec 1899 gives 1.0.
                    var mtrxDt = obj as DateTime[,];
                    if (mtrxDt != null) {
                        obj = mtrxDt.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rptDt = obj as DateTime[][][];
                        if (rptDt != null) {
                            obj = rptDt.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pgDt = obj as DateTime[][];
                            if (pgDt != null) {
                                obj = pgDt.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arrDt = obj as DateTime[];
                                if (arrDt != null) {
                                    obj = arrDt.ToObjectArray(o => o.ToExcelVal());
                                }
                            }
                        }
                    }
                }
                else if (arrType.Contains("char") || arrType.Contains("byt")) {
                    // "byt" matches both Byte and SByte, and "char" matches Char. Bytes are tried
                    // first, then sbytes, then chars. Bytes become doubles, and chars become
                    // one-character strings.
                    var mtrxCh = obj as byte[,];
                    if (mtrxCh != null) {
                        obj = mtrxCh.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rptCh = obj as byte[][][];
                        if (rptCh != null) {
                            obj = rptCh.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pgCh = obj as byte[][];
                            if (pgCh != null) {
                                obj = pgCh.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arrCh = obj as byte[];
                                if (arrCh != null) {
                                    obj = arrCh.ToObjectArray(o => o.ToExcelVal());
                                }
                                else {
                                    // sbyte arrays are tried after the byte shapes.
                                    var mtrx2Ch = obj as sbyte[,];
                                    if (mtrx2Ch != null) {
                                        obj = mtrx2Ch.ToObjectMatrix(o => o.ToExcelVal());
                                    }
                                    else {
                                        var rpt2Ch = obj as sbyte[][][];
                                        if (rpt2Ch != null) {
                                            obj = rpt2Ch.ToObjectReport(o => o.ToExcelVal());
                                        }
                                        else {
                                            var pg2Ch = obj as sbyte[][];
                                            if (pg2Ch != null) {
                                                obj = pg2Ch.ToObjectPage(o => o.ToExcelVal());
                                            }
                                            else {
                                                var arr2Ch = obj as sbyte[];
                                                if (arr2Ch != null) {
                                                    obj = arr2Ch.ToObjectArray(o => o.ToExcelVal());
                                                }
                                                else {
                                                    // Char arrays map each char to a one-character
                                                    // string rather than a number.
                                                    var mtrx2_Ch = obj as char[,];
                                                    if (mtrx2_Ch != null) {
                                                        obj = mtrx2_Ch.ToObjectMatrix(o => o.ToExcelVal());
                                                    }
                                                    else {
                                                        var rpt2_Ch = obj as char[][][];
                                                        if (rpt2_Ch != null) {
                                                            obj = rpt2_Ch.ToObjectReport(o => o.ToExcelVal());
                                                        }
                                                        else {
                                                            var pg2_Ch = obj as char[][];
                                                            if (pg2_Ch != null) {
                                                                obj = pg2_Ch.ToObjectPage(o => o.ToExcelVal());
                                                            }
                                                            else {
                                                                var arr2_Ch = obj as char[];
                                                                if (arr2_Ch != null) {
                                                                    obj = arr2_Ch.ToObjectArray(o => o.ToExcelVal());
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // The nullable branches mirror the ones above, with the same type tests applied to
                // FullName. A null element becomes an empty string through ToExcelVal.
                if (arrType.Contains("doub") || arrType.Contains("sing") || arrType.Contains("floa")) {
                    var mtrx = obj as double?[,];
                    if (mtrx != null) {
                        obj = mtrx.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rpt = obj as double?[][][];
                        if (rpt != null) {
                            obj = rpt.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pg = obj as double?[][];
                            if (pg != null) {
                                obj = pg.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arr = obj as double?[];
                                if (arr != null) {
                                    obj = arr.ToObjectArray(o => o.ToExcelVal());
                                }
                                else {
                                    var mtrxf = obj as float?[,];
                                    if (mtrxf != null) {
                                        obj = mtrxf.ToObjectMatrix(o => o.ToExcelVal());
                                    }
                                    else {
                                        var rptf = obj as float?[][][];
                                        if (rptf != null) {
                                            obj = rptf.ToObjectReport(o => o.ToExcelVal());
                                        }
                                        else {
                                            var pgf = obj as float?[][];
                                            if (pgf != null) {
                                                obj = pgf.ToObjectPage(o => o.ToExcelVal());
                                            }
                                            else {
                                                var arrf = obj as float?[];
                                                if (arrf != null) {
                                                    obj = arrf.ToObjectArray(o => o.ToExcelVal());
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (arrType.Contains("decim")) {
                    // Nullable decimals become doubles, or empty strings when null.
                    var mtrx = obj as decimal?[,];
                    if (mtrx != null) {
                        obj = mtrx.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rpt = obj as decimal?[][][];
                        if (rpt != null) {
                            obj = rpt.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pg = obj as decimal?[][];
                            if (pg != null) {
                                obj = pg.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arr = obj as decimal?[];
                                if (arr != null) {
                                    obj = arr.ToObjectArray(o => o.ToExcelVal());
                                }
                            }
                        }
                    }
                }
                else if (arrType.Contains("bool")) {
                    // Nullable bools keep their value, or become empty strings when null.
                    var mtrx = obj as bool?[,];
                    if (mtrx != null) {
                        obj = mtrx.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rpt = obj as bool?[][][];
                        if (rpt != null) {
                            obj = rpt.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pg = obj as bool?[][];
                            if (pg != null) {
                                obj = pg.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arr = obj as bool?[];
                                if (arr != null) {
                                    obj = arr.ToObjectArray(o => o.ToExcelVal());
                                }
                            }
                        }
                    }
                }
                else if (arrType.Contains("int") || arrType.Contains("lon") || arrType.Contains("shor")) {
                    // As in the non-nullable branch, "int" covers every integer width here.
                    var mtrxInt = obj as int?[,];
                    if (mtrxInt != null) {
                        obj = mtrxInt.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rptInt = obj as int?[][][];
                        if (rptInt != null) {
                            obj = rptInt.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pgInt = obj as int?[][];
                            if (pgInt != null) {
                                obj = pgInt.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arrInt = obj as int?[];
                                if (arrInt != null) {
                                    obj = arrInt.ToObjectArray(o => o.ToExcelVal());
                                }
                                else {
                                    var mtrxLng = obj as long?[,];
                                    if (mtrxLng != null) {
                                        obj = mtrxLng.ToObjectMatrix(o => o.ToExcelVal());
                                    }
                                    else {
                                        var rptLng = obj as long?[][][];
                                        if (rptLng != null) {
                                            obj = rptLng.ToObjectReport(o => o.ToExcelVal());
                                        }
                                        else {
                                            var pgLng = obj as long?[][];
                                            if (pgLng != null) {
                                                obj = pgLng.ToObjectPage(o => o.ToExcelVal());
                                            }
                                            else {
                                                var arrLng = obj as long?[];
                                                if (arrLng != null) {
                                                    obj = arrLng.ToObjectArray(o => o.ToExcelVal());
                                                }
                                                else {
                                                    var mtrxShInt = obj as short?[,];
                                                    if (mtrxShInt != null) {
                                                        obj = mtrxShInt.ToObjectMatrix(o => o.ToExcelVal());
                                                    }
                                                    else {
                                                        var rptShInt = obj as short?[][][];
                                                        if (rptShInt != null) {
                                                            obj = rptShInt.ToObjectReport(o => o.ToExcelVal());
                                                        }
                                                        else {
                                                            var pgShInt = obj as short?[][];
                                                            if (pgShInt != null) {
                                                                obj = pgShInt.ToObjectPage(o => o.ToExcelVal());
                                                            }
                                                            else {
                                                                var arrShInt = obj as short?[];
                                                                if (arrShInt != null) {
                                                                    obj = arrShInt.ToObjectArray(o => o.ToExcelVal());
                                                                }
                                                                else {
                                                                    var mtrxUint = obj as uint?[,];
                                                                    if (mtrxUint != null) {
                                                                        obj = mtrxUint.ToObjectMatrix(o => o.ToExcelVal());
                                                                    }
                                                                    else {
                                                                        var rptUint = obj as uint?[][][];
                                                                        if (rptUint != null) {
                                                                            obj = rptUint.ToObjectReport(o => o.ToExcelVal());
                                                                        }
                                                                        else {
                                                                            var pgUint = obj as uint?[][];
                                                                            if (pgUint != null) {
                                                                                obj = pgUint.ToObjectPage(o => o.ToExcelVal());
                                                                            }
                                                                            else {
                                                                                var arrUint = obj as uint?[];
                                                                                if (arrUint != null) {
                                                                                    obj = arrUint.ToObjectArray(o => o.ToExcelVal());
                                                                                }
                                                                                else {
                                                                                    var mtrxLgUint = obj as ulong?[,];
                                                                                    if (mtrxLgUint != null) {
                                                                                        obj = mtrxLgUint.ToObjectMatrix(o => o.ToExcelVal());
                                                                                    }
                                                                                    else {
                                                                                        var rptLgUint = obj as ulong?[][][];
                                                                                        if (rptLgUint != null) {
                                                                                            obj = rptLgUint.ToObjectReport(o => o.ToExcelVal());
                                                                                        }
                                                                                        else {
                                                                                            var pgLgUint = obj as ulong?[][];
                                                                                            if (pgLgUint != null) {
                                                                                                obj = pgLgUint.ToObjectPage(o => o.ToExcelVal());
                                                                                            }
                                                                                            else {
                                                                                                var arrLgUint = obj as ulong?[];
                                                                                                if (arrLgUint != null) {
                                                                                                    obj = arrLgUint.ToObjectArray(o => o.ToExcelVal());
                                                                                                }
                                                                                                else {
                                                                                                    var mtrxSh = obj as ushort?[,];
                                                                                                    if (mtrxSh != null) {
                                                                                                        obj = mtrxSh.ToObjectMatrix(o => o.ToExcelVal());
                                                                                                    }
                                                                                                    else {
                                                                                                        var rptSh = obj as ushort?[][][];
                                                                                                        if (rptSh != null) {
                                                                                                            obj = rptSh.ToObjectReport(o => o.ToExcelVal());
                                                                                                        }
                                                                                                        else {
                                                                                                            var pgSh = obj as ushort?[][];
                                                                                                            if (pgSh != null) {
                                                                                                                obj = pgSh.ToObjectPage(o => o.ToExcelVal());
                                                                                                            }
                                                                                                            else {
                                                                                                                var arrSh = obj as ushort?[];
                                                                                                                if (arrSh != null) {
                                                                                                                    obj = arrSh.ToObjectArray(o => o.ToExcelVal());
                                                                                                                }
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (arrType.Contains("datet")) {
                    // Nullable dates become OLE Automation numbers, or empty strings when null.
                    var mtrxDt = obj as DateTime?[,];
                    if (mtrxDt != null) {
                        obj = mtrxDt.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rptDt = obj as DateTime?[][][];
                        if (rptDt != null) {
                            obj = rptDt.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pgDt = obj as DateTime?[][];
                            if (pgDt != null) {
                                obj = pgDt.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arrDt = obj as DateTime?[];
                                if (arrDt != null) {
                                    obj = arrDt.ToObjectArray(o => o.ToExcelVal());
                                }
                            }
                        }
                    }
                }
                else if (arrType.Contains("char") || arrType.Contains("byt")) {
                    // Nullable byte, sbyte and char arrays are tried in the same order as the
                    // non-nullable ones.
                    var mtrxCh = obj as byte?[,];
                    if (mtrxCh != null) {
                        obj = mtrxCh.ToObjectMatrix(o => o.ToExcelVal());
                    }
                    else {
                        var rptCh = obj as byte?[][][];
                        if (rptCh != null) {
                            obj = rptCh.ToObjectReport(o => o.ToExcelVal());
                        }
                        else {
                            var pgCh = obj as byte?[][];
                            if (pgCh != null) {
                                obj = pgCh.ToObjectPage(o => o.ToExcelVal());
                            }
                            else {
                                var arrCh = obj as byte?[];
                                if (arrCh != null) {
                                    obj = arrCh.ToObjectArray(o => o.ToExcelVal());
                                }
                                else {
                                    var mtrx2Ch = obj as sbyte?[,];
                                    if (mtrx2Ch != null) {
                                        obj = mtrx2Ch.ToObjectMatrix(o => o.ToExcelVal());
                                    }
                                    else {
                                        var rpt2Ch = obj as sbyte?[][][];
                                        if (rpt2Ch != null) {
                                            obj = rpt2Ch.ToObjectReport(o => o.ToExcelVal());
                                        }
                                        else {
                                            var pg2Ch = obj as sbyte?[][];
                                            if (pg2Ch != null) {
                                                obj = pg2Ch.ToObjectPage(o => o.ToExcelVal());
                                            }
                                            else {
                                                var arr2Ch = obj as sbyte?[];
                                                if (arr2Ch != null) {
                                                    obj = arr2Ch.ToObjectArray(o => o.ToExcelVal());
                                                }
                                                else {
                                                    // Nullable chars become one-character strings, or
                                                    // empty strings when null.
                                                    var mtrx2_Ch = obj as char?[,];
                                                    if (mtrx2_Ch != null) {
                                                        obj = mtrx2_Ch.ToObjectMatrix(o => o.ToExcelVal());
                                                    }
                                                    else {
                                                        var rpt2_Ch = obj as char?[][][];
                                                        if (rpt2_Ch != null) {
                                                            obj = rpt2_Ch.ToObjectReport(o => o.ToExcelVal());
                                                        }
                                                        else {
                                                            var pg2_Ch = obj as char?[][];
                                                            if (pg2_Ch != null) {
                                                                obj = pg2_Ch.ToObjectPage(o => o.ToExcelVal());
                                                            }
                                                            else {
                                                                var arr2_Ch = obj as char?[];
                                                                if (arr2_Ch != null) {
                                                                    obj = arr2_Ch.ToObjectArray(o => o.ToExcelVal());
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Arrays whose element type or shape matched no branch, such as Guid[] or double[,,],
            // are returned unchanged.
            return obj;
        }

        /// <summary>
        /// Boxes val and forwards it to the object overload, so typed array elements follow the
        /// same conversion rules as boxed values.
        /// </summary>
        private static object ToExcelVal<T>(this T val, Func<string, object> stringChecker = null) {
            return ToExcelVal((object)val, stringChecker);
        }

        /// <summary>
        /// Tells whether a cell would be changed by conversion. The HasNonExcelVal overloads use it
        /// to decide whether an object array can be returned as is.
        /// </summary>
        private static bool IsNonExcelVal(this object val, Func<string, object> stringChecker = null) {
            // Null, double and bool are already in final form.
            if (val == null || val is double || val is bool) {
                return false;
            }
            var str = val as string;
            if (str != null) {
                if (stringChecker == null) {
                    return false;
                }
                // A string counts as final when there is no checker, or when the checker's result
                // prints as the same text. A checker that maps a string to an object with
                // different text marks the cell as needing conversion.
                if (stringChecker(str)?.ToString() == str) {
                    return false;
                }
            }
            // Every other value, including int, DateTime and nested arrays, needs conversion.
            return true;
        }

        /// <summary>
        /// Scans the matrix and stops at the first cell that needs conversion. A null matrix counts
        /// as needing nothing.
        /// </summary>
        private static bool HasNonExcelVal(this object[,] mtrx, Func<string, object> stringChecker = null) {
            if (mtrx == null) {
                return false;
            }
            var numRows = mtrx.NumRows();
            var numCols = mtrx.NumColumns();
            for (var i = 0; i < numRows; i++) {
                for (var j = 0; j < numCols; j++) {
                    if (mtrx[i, j].IsNonExcelVal(stringChecker)) {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Linear scan of a flat array that stops at the first cell needing conversion. A null
        /// array gives false.
        /// </summary>
        private static bool HasNonExcelVal(this object[] arr, Func<string, object> stringChecker = null) {
            if (arr == null) {
                return false;
            }
            var numCells = arr.Length;
            for (var i = 0; i < numCells; i++) {
                if (arr[i].IsNonExcelVal(stringChecker)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Checks each row with the array overload, so null rows count as needing nothing.
        /// </summary>
        private static bool HasNonExcelVal(this object[][] pg, Func<string, object> stringChecker = null) {
            if (pg == null) {
                return false;
            }
            var numRows = pg.Length;
            for (var i = 0; i < numRows; i++) {
                if (pg[i].HasNonExcelVal(stringChecker)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Checks each page with the page overload, stopping at the first hit.
        /// </summary>
        private static bool HasNonExcelVal(this object[][][] rpt, Func<string, object> stringChecker = null) {
            if (rpt == null) {
                return false;
            }
            var numPages = rpt.Length;
            for (var i = 0; i < numPages; i++) {
                if (rpt[i].HasNonExcelVal(stringChecker)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps one value to a cell value: null becomes an empty string, double and bool stay as
        /// they are, strings pass through the checker, dates become OLE Automation numbers, other
        /// numerics become doubles, and chars become one-character strings. Anything else is
        /// returned unchanged.
        /// </summary>
        public static object ToExcelVal(this object val, Func<string, object> stringChecker = null) {
            if (val == null) {
                // Null becomes an empty string, so blank cells carry text rather than null.
                return string.Empty;
            }
            if (val is double) {
                return val;
            }
            if (val is string str) {
                // The checker may return any object, including null, and that result replaces the
                // string.
                return stringChecker != null ? stringChecker(str) : str;
            }
            if (val is bool) {
                return val;
            }
            if (val is DateTime) {
                // ToOADate counts days from 30 Dec 1899. Noon on 1 Jan 1900 gives 2.5.
                return ((DateTime)val).ToOADate();
            }
            if (val is decimal) {
                // Decimal-to-double conversion keeps about 15 to 17 significant digits, so
                // decimals with more digits are rounded.
                return Convert.ToDouble((decimal)val);
            }
            if (val is char) {
                return ((char)val).ToString();
            }
            if (val is int) {
                return Convert.ToDouble((int)val);
            }
            if (val is long) {
                return Convert.ToDouble((long)val);
            }
            if (val is uint) {
                return Convert.ToDouble((uint)val);
            }
            if (val is ulong) {
                // ulong and long values above 2^53 in magnitude are rounded to the nearest double.
                return Convert.ToDouble((ulong)val);
            }
            if (val is float) {
                // Widening a float shows its binary value: 0.1f becomes about 0.100000001490116.
                return Convert.ToDouble((float)val);
            }
            if (val is short) {
                return Convert.ToDouble((short)val);
            }
            if (val is ushort) {
                return Convert.ToDouble((ushort)val);
            }
            if (val is byte) {
                return Convert.ToDouble((byte)val);
            }
            if (val is sbyte) {
                return Convert.ToDouble((sbyte)val);
            }
            // The nullable checks below use "as", which gives null for other types, so each branch
            // handles only its own underlying type.
            var valD = val as double?;
            if (val is double?) {
                return valD.Value;
            }
            var valB = val as bool?;
            if (valB != null) {
                return valB.Value;
            }
            var valDt = val as DateTime?;
            if (valDt != null) {
                return valDt.Value.ToOADate();
            }
            var valDc = val as decimal?;
            if (valDc != null) {
                return Convert.ToDouble(valDc.Value);
            }
            var valI = val as int?;
            if (valI != null) {
                return Convert.ToDouble(valI.Value);
            }
            var valUi = val as uint?;
            if (valUi != null) {
                return Convert.ToDouble(valUi.Value);
            }
            var valLg = val as long?;
            if (valLg != null) {
                return Convert.ToDouble(valLg.Value);
            }
            var valUlng = val as ulong?;
            if (valUlng != null) {
                return Convert.ToDouble(valUlng.Value);
            }
            var valBy = val as byte?;
            if (valBy != null) {
                return Convert.ToDouble(valBy.Value);
            }
            var valSb = val as sbyte?;
            if (valSb != null) {
                return Convert.ToDouble(valSb.Value);
            }
            var valSh = val as short?;
            if (valSh != null) {
                return Convert.ToDouble(valSh.Value);
            }
            var valUsh = val as ushort?;
            if (valUsh != null) {
                return Convert.ToDouble(valUsh.Value);
            }
            var valFlt = val as float?;
            if (valFlt != null) {
                return Convert.ToDouble(valFlt.Value);
            }
            // A nullable char becomes a one-character string, like a plain char.
            var valC = val as char?;
            if (valC != null) {
                return valC.Value.ToString();
            }
            // Values of any other type, such as Guid or a checker's error object, are returned
            // unchanged.
            return val;
        }

    }
}
