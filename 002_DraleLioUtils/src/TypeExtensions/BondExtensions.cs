using System;
using System.Linq;

namespace DraleLio.Utils.TypeExtensions
{
    public static class BondExtensions
    {
        /// <summary>
        /// Takes number (could be double or string) and tries to convert it to a valid 
        /// Cusip by analyzing what digits can go in front of the number, what digits
        /// can go after, and finally inserting 0's to make it 9 characters long if needed.
        /// </summary>
        /// <param name="noCheckDigit">if true, then only do the conversion assuming the user will take the responsibility
        /// of verifying the check digit post-conversion.</param>
        public static string TryDoubleToCusip(this double d, bool noCheckDigit = false)
        {
            // Relies on the current culture printing a '.' decimal point and an "E+" exponent;
            // other cultures give strings the parsing below will not match.
            string dStr = d.ToString().Trim().ToUpper();
            int idecPt = dStr.IndexOf('.'); // find index where decimal point occurs
            int iexpPt = dStr.IndexOf("E+"); // find index where exponential is declared
            // Plain integer text with no decimal point or exponent goes to the integer search
            // instead.
            if (idecPt < 0 && iexpPt < 0) { return IntToCusip(dStr, noCheckDigit); }


            // If "E+" is missing, iexpPt is -1 and this parses the whole string, which fails for a
            // decimal like "123.45", so such values return null.
            if (!int.TryParse(dStr.Substring(iexpPt + 2), out int exponent))
            {
                return null;
            }

            if (!decimal.TryParse(dStr.Substring(0, iexpPt), out decimal ddStr))
            {
                return null;
            }
            string strNumPart = ddStr.ToString();

            // Digits after the point are absorbed into the exponent. For example 1.23E+10 gives
            // "1.23", two places, so "123" with exponent 8.
            int numDecPlaces = strNumPart.Contains('.') ? strNumPart.Length - strNumPart.IndexOf('.') - 1 : 0;
            // A negative remaining exponent cannot be written as digits followed by E and a count,
            // so the value is rejected.
            if (numDecPlaces > exponent)
            {
                return null;
            }

            exponent = exponent - numDecPlaces;
            strNumPart = strNumPart.Replace(".", "");

            string str = strNumPart.ToString() + "E" + exponent.ToString();
            if (noCheckDigit)
            {
                // Without the check digit the target is 8 characters; shorter results are padded
                // with zeros before the 'E'.
                if (str.Length == 8) { return str; }
                if (str.Length > 8) { return null; }
                return strNumPart + new string('0', 8 - str.Length) + "E" + exponent.ToString();
            }

            if (IsValidCusip(str))
                return str;


            // Padding only adds characters, so a string already 9 or longer that failed the check
            // cannot be fixed.
            if (str.Length >= 9)
            {
                return null;
            }

            int numToAdd = 9 - str.Length;
            // brute-force approach: try combinations of 0s after the number (in front of 'E'),
            // in front of the number, and between 'E' and the exponent.
            for (int idxStr1 = numToAdd; idxStr1 >= 0; idxStr1--)
            {
                // The three zero counts together never exceed numToAdd. Only combinations whose
                // length comes out to exactly 9 can pass IsValidCusip.
                for (int idxStr2 = numToAdd - idxStr1; idxStr2 >= 0; idxStr2--)
                {
                    for (int idxStr3 = numToAdd - idxStr1 - idxStr2; idxStr3 >= 0; idxStr3--)
                    {
                        str = new string('0', idxStr2) +
                            strNumPart + new string('0', idxStr1) + "E" +
                            new string('0', idxStr3) + exponent.ToString();
                        if (IsValidCusip(str))
                        {
                            return str;
                        }
                    }
                }
            }

            return null;
        }

        static string IntToCusip(string intStr, bool noCheckDigit)
        {
            int len = intStr.Length;
            int numEndingZeros = GetNumEndingZeros(intStr);

            if (noCheckDigit)
            {
                // More than 6 significant digits leave no room for the 'E' and a one-digit shift
                // within 8 characters.
                if (len - numEndingZeros > 6) { return null; }

                // Zeros are padded in front to reach 6 characters; longer input keeps only its
                // first 6, and the trailing zeros that are cut off turn into the shift count.
                string strVal = new string('0', Math.Max(0, 6 - len)) + intStr.Substring(0, Math.Min(6, len));
                int numZerosInStrVal = GetNumEndingZeros(strVal);
                int numShiftsNeeded = numEndingZeros - numZerosInStrVal;
                // The shift count must be one digit, so the result stays 8 characters.
                if (numShiftsNeeded > 9) { return null; }

                return strVal + "E" + numShiftsNeeded.ToString();
            }

            // awkwaaarrrrd - brute force approach however because CUSIPs may or may not have 
            // currency data mushed in with them and our mysterious system of delimiter issues around
            // currency data combined with random integer conversion of doubles.

            // iteration approach: start earliest to latest and from shortest integer part to longest.
            for (int idxIntPartZeroAdj = Math.Max(0, len - 7); idxIntPartZeroAdj <= numEndingZeros; idxIntPartZeroAdj++)
            {
                // This first pass uses no leading zeros: trailing zeros of the integer move into
                // the exponent, and zeros between 'E' and the count fill the string to 9.
                var str = intStr.Substring(0, len - idxIntPartZeroAdj) + "E" +
                    new string('0', Math.Max(0, 9 - (len - idxIntPartZeroAdj + 2))) +
                    idxIntPartZeroAdj.ToString();
                if (IsValidCusip(str))
                    return str;
            }
            // The second pass adds 1 or more leading zeros and keeps the same order, fewest moved
            // zeros first.
            for (int idxIntPartZeroAdj = Math.Max(0, len - 7); idxIntPartZeroAdj <= numEndingZeros; idxIntPartZeroAdj++)
            {
                for (int idxFrontZeroAdj = 1; idxFrontZeroAdj < 9 - (len - idxIntPartZeroAdj + 1); idxFrontZeroAdj++)
                {
                    var str = new string('0', idxFrontZeroAdj) +
                        intStr.Substring(0, len - idxIntPartZeroAdj) + "E" +
                        new string('0', Math.Max(0, 9 - (len - idxIntPartZeroAdj + idxFrontZeroAdj + 2))) +
                        idxIntPartZeroAdj.ToString();
                    if (IsValidCusip(str))
                        return str;
                }
            }

            return null;
        }
        static bool IsValidCusip(string cusip)
        {
            if (cusip.Length != 9) { return false; }

            // The check digit is calculated from the first 8 characters and compared with the
            // final character.
            return cusip.EndsWith(ComputeCheckDigit(cusip).ToString());
        }
        static int GetNumEndingZeros(string intStr)
        {
            int numZerosFound = 0;
            for (int i = intStr.Length - 1; i >= 0; i--)
            {
                if (intStr[i] != '0') { break; }
                numZerosFound++;
            }
            return numZerosFound;
        }
        static int GetAlphabetPosition(char letter, bool zeroBased = false)
        {
            // 65 is 'A'. Anything outside A to Z gives -1.
            var pos = char.ToUpper(letter) - 65 + (zeroBased ? 0 : 1);
            if (pos < (zeroBased ? 0 : 1) || pos > (zeroBased ? 25 : 26)) return -1;
            return pos;
        }
        static int ComputeCheckDigit(string cusip)
        {
            var s = 0;
            for (var i = 0; i < 8; i++)
            {
                var c = cusip[i];
                var v = 0;
                if (!int.TryParse(c.ToString(), out v))
                {
                    var alphaPos = GetAlphabetPosition(c);
                    // Letters map to 10 through 35 (A=10). Other symbols fall through to the
                    // switch; any unlisted symbol counts as 0.
                    if (alphaPos > 0)
                        v = alphaPos + 9;
                    switch (c)
                    {
                        case '*': v = 36; break;
                        case '@': v = 37; break;
                        case '#': v = 38; break;
                    }
                }
                // Every second character (odd index) is doubled, and then its digits are added:
                // 38*2=76 adds 7+6=13.
                if (i % 2 != 0)
                    v *= 2;
                s += (v / 10) + (v % 10);
            }
            // The outer modulo makes a sum that is a multiple of 10 give 0 instead of 10.
            return (10 - (s % 10)) % 10;
        }
    }
}
