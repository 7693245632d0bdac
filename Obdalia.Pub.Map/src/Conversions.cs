/*
 * Converts text fields into ints, doubles, decimals, booleans, currency strings and dates, and
 * compares two text values either by a ComparisonType or by an operator string. Three token
 * routines act on an ITokenTableEntry's DataType and SubType. ReFormatValue and UnFormatValue cut
 * compact digit layouts such as CCYYMMDD or YYMMDDHHMM into date, time or number text. FormatValue
 * goes the other way, writing a value back into the compact layout and padding it to the entry's
 * MinLength. When FormatValue cannot parse a date directly, it passes the value through
 * UnFormatValue and tries again. The number parsers share the en-US culture in cultureUS, and
 * two-digit years are widened through Y2K_CUTOFF, so changing either field shifts results across
 * the class. Most methods swallow failures and return 0, false or an empty string; a few wrap them
 * in TokenMapperException instead.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Obdalia.Pub.Map
{
    /// <summary>
    /// Holds a library of data conversion functions.
    /// </summary>
    public static class Conversions
    {
        #region Constants

        #region Local
        /// <summary>
        /// Pivot for two-digit years. A value below 60 gets 2000 added and a value of 60 or more
        /// gets 1900, so a year field of 59 becomes 2059 and 60 becomes 1960. StrToDateY2K,
        /// StrToDateTimeOffsetY2K and Adjust2DigitYear all read it. The 1960 floor applied after
        /// free-form parsing in the two Y2K methods is a separate literal and does not follow this
        /// constant. As a public const, its value is compiled into any calling assembly, which must
        /// be rebuilt to see a change.
        /// </summary>
        public const int Y2K_CUTOFF = 60;
        #endregion

        #endregion

        #region Attributes

        #region Local
        /// <summary>
        /// Culture passed to every TryParse in StrToInt, StrToFloat, StrToDecimal and IsNumeric, so
        /// '.' is read as the decimal point and ',' as a group separator whatever the machine
        /// culture is. The field is public, static and writable, and an instance built with this
        /// constructor can be modified, so any change to its NumberFormat would change parsing
        /// everywhere. StrToMoney clones it before setting digits, so the shared instance keeps its
        /// settings.
        /// </summary>
        public static CultureInfo cultureUS = new CultureInfo("en-US");
        #endregion

        #endregion

        #region Methods

        #region Public

        #region Data functions

        #region String Conversions

        /// <summary>
        /// Converts a string to an int.
        /// </summary>
        /// <param name="sValue">The string to be converted.</param>
        /// <returns>The converted value as an int.</returns>
        public static int StrToInt(string sValue)
        {
            // Any exception inside lands in the empty catch and the method returns 0. The most
            // likely one is the OverflowException that Convert.ToInt32 throws when the parsed
            // double lies outside the int range, as with "1e12". Callers therefore cannot tell a
            // failed conversion from a real zero.
            try
            {
                // If string is blank, or first character is alpha, return zero
                if (string.IsNullOrWhiteSpace(sValue) || Char.IsLetter(sValue[0]))
                    return 0;

                // If convert works, use it
                double val;
                // First attempt parses the whole text under en-US with NumberStyles.Any. That
                // accepts surrounding white space, a currency symbol, group separators,
                // parentheses for negatives and an exponent, so "$1,234.6" reads as 1234.6.
                // Convert.ToInt32 then rounds half to even instead of truncating: "2.5" gives 2,
                // "3.5" gives 4 and "$1,234.6" gives 1235.
                if (Double.TryParse(sValue, NumberStyles.Any, cultureUS, out val))
                    return Convert.ToInt32(val);

                // Otherwise, attempt to strip out an int val
                Regex NumValid = new Regex(@"([-]|[0-9])[0-9]*");
                // Fallback for mixed text: the pattern takes the leftmost run of digits,
                // optionally starting with '-', and parses only that run. "12kg" gives 12. "1.5kg"
                // gives 1, because the match stops at the '.', so the fraction is dropped rather
                // than rounded. Text with no digit gives an empty match, TryParse fails and the
                // method returns 0.
                if (Double.TryParse(NumValid.Match(sValue).ToString(), NumberStyles.Any, cultureUS, out val))
                    return Convert.ToInt32(val);

                // Otherwise, return zero
                return 0;
            }
            catch
            {
            }
            // Return zero
            return 0;
        }

        /// <summary>
        /// Converts a string to a value equivilant to a bool.
        /// </summary>
        /// <param name="sValue">The string to be converted.</param>
        /// <returns>The converted value as a bool.</returns>
        public static bool StrToBool(string sValue)
        {
            // Blank or null text is false. Otherwise the value is upper-cased and trimmed before
            // the switch, so " true ", "True" and "TRUE" all match. Only the three spellings
            // listed below are true; "YES", "Y", "T" and "2" are all false.
            try
            {
                // If string is blank, return false
                if (string.IsNullOrWhiteSpace(sValue))
                    return false;
                // Otherwise check for various values
                switch (sValue.ToUpper().Trim())
                {
                    case "TRUE":
                    case "1":
                    // Both "1" and "-1" count as true, so either numeric form of a set flag is
                    // accepted; "0" and every other number are false.
                    case "-1":
                        return true;
                    default:
                        // All others are false
                        return false;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Converts a string to a double.
        /// </summary>
        /// <param name="sValue">The string to be converted.</param>
        /// <returns>The converted value as a double.</returns>
        public static double StrToFloat(string sValue)
        {
            // Same three-stage scheme as StrToInt, without rounding to an integer. Blank text or a
            // leading letter is rejected, then the whole string is parsed, then the first
            // number-like run is tried. A leading letter stops everything, so "x12" is 0 while "
            // 12" and "$12" are parsed. Words such as "NaN" or "Infinity" also give 0 this way.
            try
            {
                // If string is blank, or first character is alpha, return 0.0
                if (string.IsNullOrWhiteSpace(sValue) || Char.IsLetter(sValue[0]))
                    return 0.0;

                // If convert works, use it
                double val;
                // Whole-string parse under en-US with NumberStyles.Any, so "1,234.50" gives
                // 1234.5, "(3)" gives -3 and "1e3" gives 1000. A value that parses here is
                // returned unchanged.
                if (Double.TryParse(sValue, NumberStyles.Any, cultureUS, out val))
                    return val;

                // Otherwise, attempt to strip out a double val
                Regex NumValid = new Regex("([-]|[.]|[-.]|[0-9]*)[0-9]*[.]*[0-9]+");
                // Fallback pattern for numbers embedded in text. Traced on "12.5kg": the
                // whole-string parse fails, the first group takes "12", the dot run takes ".", the
                // final digit run takes "5", and "12.5" parses. On "-.5x" the '-' alternative
                // matches first and the match is "-.5", giving -0.5. The last part of the pattern
                // needs at least one digit, so text with no digits gives no match and 0.0.
                if (Double.TryParse(NumValid.Match(sValue).ToString(), NumberStyles.Any, cultureUS, out val))
                    return val;

                // Otherwise, return 0.0
                return 0.0;
            }
            catch
            {
            }
            // Return 0.0
            return 0.0;
        }

        /// <summary>
        /// Converts a string to a decimal.
        /// </summary>
        /// <param name="sValue">The string to be converted.</param>
        /// <returns>The converted value as a decimal.</returns>
        public static decimal StrToDecimal(string sValue)
        {
            // Decimal version of StrToFloat with the same checks and the same fallback pattern.
            // Decimal keeps the scale of the input, so "1.50" returns 1.50m and prints back with
            // two places. A value beyond the decimal range makes decimal.TryParse fail and the
            // fallback runs. "1e30" ends up as 1 because the pattern stops at the 'e'. A plain
            // digit string too long for decimal fails both parses and gives 0.
            try
            {
                // If string is blank, or first character is alpha, return 0.0
                if (string.IsNullOrWhiteSpace(sValue) || Char.IsLetter(sValue[0]))
                    return 0;

                // If convert works, use it
                decimal val;
                // Whole-string parse with NumberStyles.Any, so currency symbols, group separators,
                // parentheses and exponents are accepted as long as the result fits in a decimal.
                if (decimal.TryParse(sValue, NumberStyles.Any, cultureUS, out val))
                    return val;

                // Otherwise, attempt to strip out a double val
                Regex NumValid = new Regex("([-]|[.]|[-.]|[0-9]*)[0-9]*[.]*[0-9]+");
                if (decimal.TryParse(NumValid.Match(sValue).ToString(), NumberStyles.Any, cultureUS, out val))
                    return val;

                // Otherwise, return 0.0
                return 0;
            }
            catch
            {
            }
            // Return 0.0
            return 0;
        }

        /// <summary>
        /// Determines if a string is numeric.
        /// </summary>
        /// <param name="sValue">The string to be examined.</param>
        /// <returns>True if string is numeric, otherwise false.</returns>
        public static bool IsNumeric(string sValue)
        {
            // Reports whether StrToFloat would find a number by either of its two parses, without
            // returning it. Because of the fallback, any digit after a non-letter first character
            // is enough: "12abc" and "#5" are numeric. "a12" is not, because of the leading
            // letter. Blank or null text is never numeric.
            try
            {
                // If string is blank, or first character is alpha, return false
                if (string.IsNullOrWhiteSpace(sValue) || Char.IsLetter(sValue[0]))
                    return false;

                // If convert works, use it
                double val;
                if (Double.TryParse(sValue, NumberStyles.Any, cultureUS, out val))
                    return true;

                // Otherwise, attempt to strip out a double val
                Regex NumValid = new Regex("([-]|[.]|[-.]|[0-9]*)[0-9]*[.]*[0-9]+");
                if (Double.TryParse(NumValid.Match(sValue).ToString(), NumberStyles.Any, cultureUS, out val))
                    return true;

                // Otherwise, return false
                return false;
            }
            catch
            {
                // Return false
                return false;
            }
        }

        /// <summary>
        /// Converts a string to a real value. This string may contain fractional terms.
        /// </summary>
        /// <param name="sValue">The string to be converted.</param>
        /// <returns>The converted value as a real.</returns>
        public static double StrWithFractionsToReal(string sValue)
        {
            // Stays 0.0 when the conversion throws, for example on null input, which fails at the
            // IndexOf call below.
            double dblValue = 0.0;
            try
            {
                // The slash picks the path. Without one, the whole text is an ordinary number for
                // StrToFloat. With one, it is read as an optional whole part, a space, then
                // numerator/denominator.
                int iSlashPosition = sValue.IndexOf('/');
                if (iSlashPosition == -1)
                    dblValue = StrToFloat(sValue);
                else
                {
                    double dblAnswer = 0;
                    double dblNumerator;
                    double dblDenominator;
                    // Surrounding white space is removed before searching for the space that ends
                    // the whole part, so trailing blanks do not create a false split.
                    sValue = sValue.Trim();
                    int iSpacePosition = sValue.IndexOf(' ');
                    // The first space marks the end of the whole part, which is read with StrToInt
                    // and so rounded to an integer. With no space, the fraction starts at index 0.
                    // Traced: "3 1/2" has the space at 1 and the slash at 3, giving 3 + 1/2 = 3.5.
                    // "1/4" has no space and gives 0.25.
                    if (iSpacePosition != -1)
                    {
                        // Integer present
                        dblAnswer = StrToInt(sValue.Substring(0, iSpacePosition));
                    }
                    else
                        iSpacePosition = 0;
                    // Numerator text runs from the space, or from the start, up to the slash. For
                    // "3 1/2" that is " 1", and StrToFloat accepts the leading blank.
                    dblNumerator = StrToFloat(sValue.Substring(iSpacePosition, iSlashPosition - iSpacePosition));
                    // Everything after the slash is the denominator. A zero or unreadable
                    // denominator becomes 0.0, and double division then yields infinity or NaN
                    // instead of throwing. "1/0" returns positive infinity and "x/0" returns NaN.
                    dblDenominator = StrToFloat(sValue.Substring(iSlashPosition + 1));
                    // Add integer and fraction to form a dbl 
                    dblAnswer += dblNumerator / dblDenominator;
                    dblValue = dblAnswer;
                }
            }
            catch
            {
            }
            return dblValue;
        }

        /// <summary>
        /// Converts a string to money value.
        /// </summary>
        /// <param name="sValue">The string to be converted.</param>
        /// <param name="iMinDecimalPlaces">The number of decimal places to use.</param>
        /// <returns>The converted value as a string.</returns>
        public static string StrToMoney(string sValue, int iMinDecimalPlaces)
        {
            // Formats a numeric string as en-US currency text. Every failure leaves this block as
            // a TokenMapperException. That includes null input, text that double.Parse rejects,
            // and a digit count outside the 0 to 99 range that NumberFormatInfo allows.
            try
            {
                // The clone gives this call its own NumberFormat to change, leaving the shared
                // cultureUS untouched for other callers.
                CultureInfo myCulture = (CultureInfo)cultureUS.Clone();
                if (iMinDecimalPlaces == 0)
                {
                    iMinDecimalPlaces = sValue.Length -
                    (sValue.IndexOf(myCulture.NumberFormat.NumberDecimalSeparator) + 1);
                    if (iMinDecimalPlaces < 0)
                        iMinDecimalPlaces = 0;
                }
                else
                {
                    // A nonzero count is written to the clone's CurrencyDecimalDigits, which the
                    // "c" format reads below, so "1234.5" with 3 gives "$1,234.500". A negative
                    // count makes this assignment throw, and the exception is wrapped below.
                    myCulture.NumberFormat.CurrencyDecimalDigits = iMinDecimalPlaces;
                }
                // The input is parsed and the output formatted with the same US clone.
                double conValue = double.Parse(sValue, NumberStyles.Any, myCulture);
                // The "c" format with the en-US clone writes the dollar sign, comma group
                // separators and the clone's decimal count, rounding as needed. With the default
                // two places, "1234.567" gives "$1,234.57".
                return conValue.ToString("c", myCulture);
            }
            catch (TokenMapperException tmpEx)
            {
                throw tmpEx;
            }
            catch (Exception e)
            {
                // The exception is wrapped in a TokenMapperException, with the method name as the
                // message and the original exception passed along.
                throw new TokenMapperException("StrToMoney", e);
            }
        }

        /// <summary>
        /// Converts a string to a DateTime.
        /// </summary>
        /// <param name="sVal">The string to be converted.</param>
        /// <returns>The converted value as a DateTime?.</returns>
        public static DateTime? StrToDateY2K(string sVal)
        {
            // Holds the TryParse result on the free-form path; it is later replaced by the date
            // built from the separate year, month and day fields.
            DateTime tempDate = new DateTime();
            try
            {
                // Only trailing white space is removed. A leading blank counts as a non-digit in
                // the scan below and sends the value to DateTime.TryParse. Null input throws here
                // and ends up as a TokenMapperException.
                sVal = sVal.TrimEnd();
                // Make sure string is in numeric format
                bool bHasNonDigit = false;
                // bHasNonDigit becomes true as soon as a non-digit appears. Only all-digit strings
                // of length 6 or 8 use the fixed layouts.
                foreach (char ch in sVal)
                {
                    if (ch < '0' || ch > '9')
                    {
                        bHasNonDigit = true;
                        break;
                    }
                }
                int iYear;
                int iMonth;
                int iDay;
                // Exactly six digits are read as YYMMDD: positions 0-1 are the year, 2-3 the month
                // and 4-5 the day. Any other all-digit length except eight, such as seven digits,
                // goes to TryParse instead.
                if ((bHasNonDigit == false) && (sVal.Length == 6))
                {
                    // Convert YYMMDD to a date
                    iYear = StrToInt(sVal.Substring(0, 2));
                    // Same pivot as Adjust2DigitYear, written inline: a year field of 59 gives
                    // 2059 and 60 gives 1960.
                    if (iYear < Y2K_CUTOFF)
                        iYear += 2000;
                    else
                        iYear += 1900;
                    // Month and day come through StrToInt, which cannot fail on two digits. Values
                    // such as "00" or "13" are caught by the range check below rather than here.
                    iMonth = StrToInt(sVal.Substring(2, 2));
                    iDay = StrToInt(sVal.Substring(4, 2));
                }
                else if ((bHasNonDigit == false) && (sVal.Length == 8))
                {
                    // Convert CCYYMMDD to a date
                    iYear = StrToInt(sVal.Substring(0, 4));
                    // Eight digits are read as CCYYMMDD, and the four-digit year is used as
                    // written, with no pivot.
                    iMonth = StrToInt(sVal.Substring(4, 2));
                    iDay = StrToInt(sVal.Substring(6, 2));
                }
                else
                {
                    // Convert to one of the common date formats
                    if (DateTime.TryParse(sVal, out tempDate) == false)
                        return null;
                    // On the free-form path DateTime.TryParse uses the current culture, so the
                    // order of day and month in slashed text depends on the machine. Only the
                    // calendar fields are kept; any time of day in the text is dropped.
                    iYear = tempDate.Year;
                    iMonth = tempDate.Month;
                    iDay = tempDate.Day;
                    // A parsed year before 1960 is moved forward a century, so a resolved year of
                    // 1959 comes back as 2059 and a year written in full as 1900 comes back as
                    // 2000. This 1960 is a literal, not Y2K_CUTOFF, and does not change when that
                    // constant does.
                    if (iYear < 1960) // if value is lower than earliest expected date (such as 1953) add century
                        iYear += 100;
                }
                // Only coarse ranges are checked here: month 1-12 and day 1-31, with null returned
                // on failure. A day that fits 1-31 but not the month, such as 31 in a 30-day
                // month, passes this check. It then makes the DateTime constructor throw and
                // surfaces as a TokenMapperException instead of null.
                if (iMonth < 1 || iMonth > 12 || iDay < 1 || iDay > 31)
                    return null;
                // The result is midnight with DateTimeKind.Unspecified.
                tempDate = new DateTime(iYear, iMonth, iDay);
                // Return the converted date
                return tempDate;
            }
            catch (TokenMapperException e)
            {
                // A TokenMapperException is passed on without wrapping; every other exception is
                // wrapped below.
                throw e;
            }
            catch (Exception e)
            {
                // The message quotes the trimmed input so the failing value reaches the caller.
                throw new TokenMapperException(
                    string.Format("StrToDateY2K: \"{0}\" is not a valid date", sVal), e);
            }
        }

        /// <summary>
        /// Converts a string to a DateTimeOffset.
        /// </summary>
        /// <param name="sVal">The string to be converted.</param>
        /// <returns>The converted value as a DateTimeOffset?.</returns>
        public static DateTimeOffset? StrToDateTimeOffsetY2K(string sVal)
        {
            // Works like StrToDateY2K but returns a DateTimeOffset. The digit layouts, pivot, 1960
            // floor, range check and error wrapping are the same; only the free-form parser and
            // the result type differ.
            DateTimeOffset tempDate = new DateTimeOffset();
            try
            {
                sVal = sVal.TrimEnd();
                // Make sure string is in numeric format
                bool bHasNonDigit = false;
                foreach (char ch in sVal)
                {
                    if (ch < '0' || ch > '9')
                    {
                        bHasNonDigit = true;
                        break;
                    }
                }
                int iYear;
                int iMonth;
                int iDay;
                if ((bHasNonDigit == false) && (sVal.Length == 6))
                {
                    // Convert YYMMDD to a date
                    iYear = StrToInt(sVal.Substring(0, 2));
                    if (iYear < Y2K_CUTOFF)
                        iYear += 2000;
                    else
                        iYear += 1900;
                    iMonth = StrToInt(sVal.Substring(2, 2));
                    iDay = StrToInt(sVal.Substring(4, 2));
                }
                else if ((bHasNonDigit == false) && (sVal.Length == 8))
                {
                    // Convert CCYYMMDD to a date
                    iYear = StrToInt(sVal.Substring(0, 4));
                    iMonth = StrToInt(sVal.Substring(4, 2));
                    iDay = StrToInt(sVal.Substring(6, 2));
                }
                else
                {
                    // Convert to one of the common date formats
                    if (DateTimeOffset.TryParse(sVal, out tempDate) == false)
                        return null;
                    // DateTimeOffset.TryParse also reads any time and offset in the text, but only
                    // year, month and day are copied out, so both are lost in the result.
                    iYear = tempDate.Year;
                    iMonth = tempDate.Month;
                    iDay = tempDate.Day;
                    if (iYear < 1960) // if value is lower than earliest expected date (such as 1953) add century
                        iYear += 100;
                }
                if (iMonth < 1 || iMonth > 12 || iDay < 1 || iDay > 31)
                    return null;
                // Rebuilt at midnight with a zero offset, so the result is midnight UTC of the
                // chosen calendar day, whatever offset the input carried.
                tempDate = new DateTimeOffset(iYear, iMonth, iDay, 0, 0, 0, new TimeSpan(0, 0, 0));
                // Return the converted date
                return tempDate;
            }
            catch (TokenMapperException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                // Same wrapping as StrToDateY2K, with this method's name in the message.
                throw new TokenMapperException(
                    string.Format("StrToDateTimeOffsetY2K: \"{0}\" is not a valid date", sVal), e);
            }
        }

        /// <summary>
        /// Strips letters from a string.
        /// </summary>
        /// <param name="sValue">The string to be stripped.</param>
        /// <returns>Stripped string.</returns>
        public static string StripLetters(string sValue)
        {
            int iValueStart;
            int iValueEnd;
            int iLength;
            string sNewValue = "";

            // Returns the first run of ASCII digits; every non-digit is skipped, not only letters.
            // Traced: "ab12cd34" gives "12", and "-1.5" gives "1", since '-' is skipped and '.'
            // ends the run. Null input throws at the Length read, and the empty catch leaves the
            // result as "".
            try
            {
                iLength = sValue.Length;
                // Skip leading alpha characters
                iValueStart = 0;
                // Advances past every character outside '0'-'9', letters or not. Reaching the end
                // means there is no digit and "" is returned.
                while (iValueStart < iLength && ((sValue[iValueStart] < '0') || (sValue[iValueStart] > '9')))
                    iValueStart++;

                // Skip embedded alpha characters
                if (iValueStart < iLength)
                {
                    // The character at iValueStart is known to be a digit, so the scan for the end
                    // of the run starts one past it. It stops at the first non-digit or at the end
                    // of the string.
                    iValueEnd = iValueStart + 1;
                    while (iValueEnd < iLength && ((sValue[iValueEnd] >= '0') && (sValue[iValueEnd] <= '9')))
                        iValueEnd++;
                    sNewValue = sValue.Substring(iValueStart, iValueEnd - iValueStart);
                }
            }
            catch
            {
            }

            // Return an empty string if no values found
            return sNewValue;
        }

        /// <summary>
        /// Replaces strings in a string.
        /// </summary>
        /// <param name="sString">The string to be searched.</param>
        /// <param name="sSearchString">The string to be searched for.</param>
        /// <param name="sReplaceString">The string to be replaced in.</param>
        /// <param name="iStart">The index position to start from.</param>
        /// <returns>The converted string.</returns>
        public static string ReplaceStrings(
            string sString,
            string sSearchString,
            string sReplaceString,
            int iStart)
        {
            // Replaces only the first occurrence of sSearchString found at or after the one-based
            // position iStart, not every occurrence.
            try
            {
                // iStart is one-based, so 0 or a negative value is treated as 1, the first
                // character.
                if (iStart < 1)
                    iStart = 1;

                // Converted to a zero-based index for IndexOf. Traced: ("a-b-c", "-", "+", 3)
                // searches from index 2, finds '-' at 3 and returns "a-b+c". An empty search
                // string is found at the start index itself, so ("abc", "", "X", 2) gives "aXbc".
                // A start more than one past the end, or a null argument, throws and is wrapped
                // below.
                int iFoundPos = sString.IndexOf(sSearchString, iStart - 1);
                if (iFoundPos != -1)
                {
                    // Blend starting string and replacement string   
                    return string.Format("{0}{1}{2}", sString.Substring(0, iFoundPos), sReplaceString, sString.Substring(iFoundPos + sSearchString.Length));
                }
                else
                {
                    // Otherwise return the starting string as the answer
                    return sString;
                }
            }
            catch (TokenMapperException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                // Any failure becomes a TokenMapperException named after this method.
                throw new TokenMapperException("ReplaceStrings", e);
            }
        }

        /// <summary>
        /// Formats a float.
        /// </summary>
        /// <param name="Value">The float to be formatted.</param>
        /// <param name="iDecimalPlaces">The number of decimal places.</param>
        /// <param name="cDecimalChar">The decimal character to be used.</param>
        /// <returns>The converted value as a string.</returns>
        public static string FormatFloat(double Value, int iDecimalPlaces, char cDecimalChar)
        {
            // Builds a custom numeric format: "0." padded with cDecimalChar to iDecimalPlaces
            // places. With '0' and 2 the format is "0.00", so 3.14159 gives "3.14" and 2.5 gives
            // "2.50". With '#' and 3 it is "0.###", so 2.5 gives "2.5". With 0 places it stays
            // "0.", which prints a whole number with no separator, so 7.6 gives "8". A count of -3
            // or lower makes PadRight throw, and nothing here catches it.
            string sFormat = "0.".PadRight(iDecimalPlaces + 2, cDecimalChar);
            // No format provider is passed, so the decimal separator follows the current culture,
            // not cultureUS. On a machine whose culture uses a comma, the output contains a comma.
            return Value.ToString(sFormat);
        }

        /// <summary>
        /// Unescapes an escaped string.
        /// </summary>
        /// <param name="sEscapedString">The escaped string.</param>
        /// <returns>The unescaped string.</returns>
        public static string Unescape(string sEscapedString)
        {
            return Regex.Unescape(sEscapedString);
        }

        /// <summary>
        /// Removes the unwanted characters from the input string.
        /// </summary>
        /// <param name="sStr">String to chop.</param>
        /// <param name="sUnwantedChars">Chars to look for.</param>
        /// <returns>The processed string.</returns>
        public static string ParseOutUnwantedChars(string sStr, string sUnwantedChars)
        {
            try
            {
                // Strings are immutable, so each Remove returns a new string that replaces
                // workingStr, and sStr itself is never modified.
                string workingStr = sStr;
                //The change to start at the end of the loop allows you to remove characters from the list without worry
                for (int i = workingStr.Length - 1; i >= 0; i--)
                {
                    //Check if a character is reserved
                    char check = workingStr[i];
                    // sUnwantedChars is used as a set of characters, so their order and any
                    // repeats do not matter. Traced: ("a-b_c", "-_") gives "abc". An empty set
                    // leaves the text unchanged. A null set throws as soon as a character is
                    // checked, and null input throws at once; both are wrapped below.
                    if (sUnwantedChars.IndexOf(check) >= 0)
                        //if it is, remove it
                        workingStr = workingStr.Remove(i, 1);
                }
                return workingStr;
            }
            catch (TokenMapperException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new TokenMapperException("ParseOutUnwantedChars", e);
            }
        }

        /// <summary>
        /// Gets compare results.
        /// </summary>
        /// <param name="sActualValue">The actual value.</param>
        /// <param name="sCompareValue">The compare value.</param>
        /// <param name="iCompareType">Compare type.</param>
        /// <returns>The compare results.</returns>
        public static bool GetCompareResults(string sActualValue, string sCompareValue, ComparisonType iCompareType)
        {
            // Dispatches on the comparison type. The text kinds compare the strings directly;
            // every other value falls to the numeric block, which converts both sides with
            // StrToFloat before comparing.
            try
            {
                switch (iCompareType)
                {
                    case ComparisonType.Blank:
                        // Blank means exactly the empty string. A string of spaces is not blank,
                        // and neither is null, so both count as NotBlank.
                        return sActualValue == "";
                    case ComparisonType.NotBlank:
                        // Any character will do
                        return sActualValue != "";
                    case ComparisonType.IsNumeric:
                        // Uses IsNumeric's rule, so text such as "12abc" passes and a leading
                        // letter fails.
                        return IsNumeric(sActualValue);
                    case ComparisonType.StringEqual:
                        // Ordinal, case-sensitive equality on the raw strings with no trimming, so
                        // "a " and "a" differ.
                        return sActualValue == sCompareValue;
                    case ComparisonType.StringNotEqual:
                        return sActualValue != sCompareValue;
                    case ComparisonType.InString:
                        // Substring test. An empty sCompareValue is found in any non-null string,
                        // and a null on either side throws and is wrapped below.
                        return (sActualValue.IndexOf(sCompareValue) != -1);
                    case ComparisonType.StringEqualCI:
                        // The case-insensitive variants upper-case both sides with the current
                        // culture before comparing; a null on either side throws.
                        return (sActualValue.ToUpper() == sCompareValue.ToUpper());
                    case ComparisonType.StringNotEqualCI:
                        return (sActualValue.ToUpper() != sCompareValue.ToUpper());
                    case ComparisonType.InStringCI:
                        return (sActualValue.ToUpper().IndexOf(sCompareValue.ToUpper()) != -1);
                    default:
                        // Both sides go through StrToFloat, so blank, null or letter-led text
                        // counts as 0 and "5kg" counts as 5. The numeric comparisons never throw
                        // for unreadable input.
                        double iActualValue = StrToFloat(sActualValue);
                        double iCompareValue = StrToFloat(sCompareValue);
                        switch (iCompareType)
                        {
                            case ComparisonType.NumberEqual:
                                // Equality within a tolerance of 0.00001: 1.000005 equals 1, while
                                // 1.0001 does not.
                                return Math.Abs(iActualValue - iCompareValue) < 0.00001;
                            case ComparisonType.NumberNotEqual:
                                return Math.Abs(iActualValue - iCompareValue) >= 0.00001;
                            case ComparisonType.NumberGreaterThan:
                                // True only when the difference reaches the tolerance, so 1.000005
                                // is not greater than 1, while 1.0001 is.
                                return (iActualValue - iCompareValue >= 0.00001);
                            case ComparisonType.NumberGreaterThanOrEqual:
                                // Greater-or-equal is the negation of a tolerant less-than, so a
                                // value less than 0.00001 below the compare value still passes:
                                // 0.999995 >= 1 is true.
                                return !(iCompareValue - iActualValue >= 0.00001);
                            case ComparisonType.NumberLessThan:
                                // Same test as NumberGreaterThan with the sides swapped.
                                return (iCompareValue - iActualValue >= 0.00001);
                            case ComparisonType.NumberLessThanOrEqual:
                                // Same test as NumberGreaterThanOrEqual with the sides swapped, so
                                // 1.000005 <= 1 is true.
                                return !(iActualValue - iCompareValue >= 0.00001);
                            default:
                                // Any type that is neither a text kind nor one of the six numeric
                                // kinds returns false.
                                return false;
                        }
                }
            }
            catch (TokenMapperException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                // Any other failure, such as a null string in a text comparison, becomes a
                // TokenMapperException named after this method.
                throw new TokenMapperException("GetCompareResults", e);
            }
        }

        /// <summary>
        /// Gets compare results.
        /// </summary>
        /// <param name="sActualValue">The actual value.</param>
        /// <param name="sCompareValue">The compare value.</param>
        /// <param name="sCompareType">Compare type.</param>
        /// <returns>The compare results.</returns>
        public static bool GetCompareResults(string sActualValue, string sCompareValue, string sCompareType)
        {
            // Operator-string form in which an empty value is treated as numeric zero; the
            // four-argument overload does the work.
            return Conversions.GetCompareResults(sActualValue, sCompareValue, sCompareType, true);
        }

        /// <summary>
        /// Gets compare results.
        /// </summary>
        /// <param name="sActualValue">The actual value.</param>
        /// <param name="sCompareValue">The compare value.</param>
        /// <param name="sCompareType">Compare type.</param>
        /// <param name="bEmptyStringsAsNumeric">Whether to treat empty values as numeric.</param>
        /// <returns>The compare results.</returns>
        public static bool GetCompareResults(string sActualValue, string sCompareValue, string sCompareType, bool bEmptyStringsAsNumeric)
        {
            // Compares numerically when both values parse as numbers. Otherwise it uses
            // culture-aware string ordering for "<", ">", "<=" and ">=", and ordinal equality for
            // "=" and "<>". The operator must be one of those exact strings; anything else,
            // including "==" or "!=", returns false. Every exception also returns false.
            try
            {
                // With the flag set, an empty side becomes "0", so "" = "0" is true and "" < "5"
                // compares 0 with 5. Without it, the empty string fails the numeric parse and the
                // pair is compared as text, where "" = "0" is false. With the flag set, a null
                // value throws at Length and the result is false.
                if (bEmptyStringsAsNumeric)
                {
                    // For numbers, treat missing values as 0
                    if (sActualValue.Length == 0)
                        sActualValue = "0";
                    if (sCompareValue.Length == 0)
                        sCompareValue = "0";
                }
                double dActual;
                double dCompare;
                // Unlike the other parsers here, this one uses the current culture and allows only
                // signs and a decimal point. Currency symbols, exponents and surrounding spaces
                // make the parse fail, so " 5" or "1e3" fall back to string comparison. A trailing
                // sign is allowed, so "5-" reads as -5.
                if ((Double.TryParse(sActualValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out dActual))
                &&  (Double.TryParse(sCompareValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out dCompare)))
                { // Do a numeric comparison
                    switch (sCompareType)
                    {
                        case "<":
                            return dActual < dCompare;
                        case ">":
                            return dActual > dCompare;
                        case "<=":
                            return dActual <= dCompare;
                        case ">=":
                            return dActual >= dCompare;
                        case "=":
                            // Numeric equality here is exact, with no tolerance, unlike the
                            // ComparisonType overload.
                            return dActual == dCompare;
                        case "<>":
                            return dActual != dCompare;
                        default:
                            return false;
                    }
                }
                else
                { // Do a string comparison
                    switch (sCompareType)
                    {
                        case "<":
                            // String.CompareTo uses the current culture's collation and compares
                            // from the left, so "10a" < "9" is true once either side fails the
                            // numeric parse.
                            return sActualValue.CompareTo(sCompareValue) < 0;
                        case ">":
                            return sActualValue.CompareTo(sCompareValue) > 0;
                        case "<=":
                            return sActualValue.CompareTo(sCompareValue) <= 0;
                        case ">=":
                            return sActualValue.CompareTo(sCompareValue) >= 0;
                        case "=":
                            // Equality on the string path is ordinal and case-sensitive, not the
                            // culture collation used by the ordering cases above.
                            return sActualValue == sCompareValue;
                        case "<>":
                            return sActualValue != sCompareValue;
                        default:
                            return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Data routines

        /// <summary>
        /// Parses the string and reformats according to the token properties
        /// </summary> 
        /// <param name="tokenInfo">Data on the token that will house the value.</param>
        /// <param name="sValue">Token value before reformatting.</param>
        /// <returns>Reformatted token value.</returns>
        public static string ReFormatValue(ITokenTableEntry tokenInfo, string sValue)
        {
            // Turns a stored value into display text for the token's type: dates and times in
            // current-culture or ISO-style formats, numbers in fixed or trimmed decimal form. Any
            // exception ends in the catch and returns the empty string. That includes Substring on
            // input that is too short, Convert.ToInt32 on non-digits, and an impossible date.
            try
            {
                // Trimmed first, so surrounding spaces never reach the fixed-position parsing.
                // Null input throws here and yields "". Types and subtypes with no case below
                // return this trimmed value.
                sValue = sValue.Trim();
                // Empty text or a missing token entry skips formatting, and the trimmed value is
                // returned.
                if (sValue.Length > 0 && tokenInfo != null)
                {
                    int sYear;
                    int sMonth;
                    int sDay;
                    int sTime;
                    int sTimeH;
                    int sTimeM;
                    int sTimeX;
                    int sTimeO;
                    double dbl;
                    DateTimeOffset dtoVal;
                    switch (tokenInfo.DataType)
                    {
                        // Date type: the digit scan below decides between free-form parsing and
                        // the fixed layouts.
                        case DataFormat.Date:
                            #region ReFormatValue DataFormat.Date
                            //Special case:
                            // We got value from ActiveX in date format (YYYYMMDD or the variations)
                            foreach (char ch in sValue) // If not a valid string, try to strip and decode ".NET" date format
                            {
                                // The first non-digit ends the scan. The whole value is then
                                // parsed with DateTimeOffset.TryParse under the current culture
                                // and returned as a short date ("d"), or "" if it does not parse.
                                // Only all-digit values continue to the subtype layouts.
                                if (ch < '0' || ch > '9')
                                    if (DateTimeOffset.TryParse(sValue, out dtoVal))
                                        return dtoVal.ToString("d");
                                    else
                                        return string.Empty;
                            }
                            switch (tokenInfo.SubType)
                            {
                                case SubFormat.DateYYMMDD:
                                case SubFormat.DateCentury:
                                case SubFormat.DateCCYYMMDD:
                                    sValue = sValue.TrimEnd();
                                    // YYMMDD, Century and CCYYMMDD are decoded by length, not by
                                    // subtype. Six digits are read as YYMMDD with the pivot and
                                    // eight as CCYYMMDD; any length other than 2, 6 or 8 gives "".
                                    switch (sValue.Length)
                                    {
                                        case 2:
                                            // Two digits are passed back unchanged, without any
                                            // validation.
                                            return (sValue); // let's not return anything until it's close
                                        //no years without month
                                        case 6:
                                            sYear = Convert.ToInt32(sValue.Substring(0, 2));
                                            sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                            sDay = Convert.ToInt32(sValue.Substring(4, 2));
                                            // Two-digit years pass through Adjust2DigitYear: a
                                            // year field of 59 becomes 2059 and 60 becomes 1960.
                                            sYear = Adjust2DigitYear(sYear);
                                            break;
                                        case 8:
                                            sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                            sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                            sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                            break;
                                        default:
                                            return string.Empty;
                                    }
                                    break;
                                // Year-and-month layout; the day is fixed at 1. In this and the
                                // other fixed layouts, characters after the ones read are ignored.
                                // Fewer characters make Substring throw, and the method returns
                                // "".
                                case SubFormat.DateCCYYMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = 1;
                                    break;
                                case SubFormat.DateMMDDCCYY:
                                    sMonth = Convert.ToInt32(sValue.Substring(0, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 4));
                                    break;
                                case SubFormat.DateMMDDYY:
                                    sMonth = Convert.ToInt32(sValue.Substring(0, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 2));
                                    sYear = Adjust2DigitYear(sYear);
                                    break;
                                case SubFormat.DateMMDD:
                                    sMonth = Convert.ToInt32(sValue.Substring(0, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(2, 2));
                                    // The year comes from the machine clock at call time, so the
                                    // same input can give different dates in different years, and
                                    // "0229" fails in a common year.
                                    sYear = DateTime.Now.Year;
                                    break;
                                case SubFormat.DateMMYY:
                                    sMonth = Convert.ToInt32(sValue.Substring(0, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(2, 2));
                                    // The day is fixed at 1.
                                    sDay = 1;
                                    sYear = Adjust2DigitYear(sYear);
                                    break;
                                case SubFormat.DateDDMMCCYY:
                                    sDay = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 4));
                                    break;
                                case SubFormat.DateDDMMYY:
                                    sDay = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 2));
                                    sYear = Adjust2DigitYear(sYear);
                                    break;
                                // Any other subtype returns "" without looking at the value.
                                default:
                                    return string.Empty;
                            }
                            // The constructor validates the whole date, so month 13, or day 31 in
                            // a 30-day month, throws and the caller gets "". The result is
                            // midnight, printed in the current culture's short date pattern.
                            DateTime tempDate = new DateTime(sYear, sMonth, sDay);
                            string res;
                            res = tempDate.ToString("d");
                            return res;
                        #endregion
                        // DateY2K ignores SubType: after the same digit scan, length alone picks
                        // the layout.
                        case DataFormat.DateY2K:
                            #region ReFormatValue DataFormat.DateY2K
                            foreach (char ch in sValue) // If not a valid string, try to strip and decode ".NET" date format
                            {
                                if (ch < '0' || ch > '9')
                                    if (DateTimeOffset.TryParse(sValue, out dtoVal))
                                        return dtoVal.ToString("d");
                                    else
                                        return string.Empty;
                            }
                            //CCYYMMDD
                            switch (sValue.Length)
                            {
                                case 2:
                                    // Two digits are returned as they are.
                                    return (sValue);
                                case 6:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(4, 2));
                                    // Six digits are read as YYMMDD, with the year widened through
                                    // Adjust2DigitYear.
                                    sYear = Adjust2DigitYear(sYear);
                                    tempDate = new DateTime(sYear, sMonth, sDay);
                                    res = tempDate.ToString("d");
                                    return res;
                                case 8:
                                    // Eight digits are read as CCYYMMDD, with the year used as
                                    // written.
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    tempDate = new DateTime(sYear, sMonth, sDay);
                                    res = tempDate.ToString("d");
                                    return res;
                                default:
                                    // Other lengths give the empty string.
                                    return "";
                            }
                        #endregion
                        // DateTime type. Free-form text is parsed with DateTimeOffset.TryParse and
                        // written in the sortable "s" form, which shows the clock time as parsed
                        // and leaves out the offset.
                        case DataFormat.DateTime:
                            #region ReFormatValue DataFormat.DateTime
                            foreach (char ch in sValue) // If not a valid string, try to strip and decode ".NET" date format
                            {
                                if (ch < '0' || ch > '9')
                                    if (DateTimeOffset.TryParse(sValue, out dtoVal))
                                        return dtoVal.ToString("s");
                                    else
                                        return string.Empty;
                            }
                            // All-digit values are cut at fixed positions chosen by SubType. A
                            // subtype with no case here falls out of the switch, and the trimmed
                            // input is returned unchanged.
                            switch (tokenInfo.SubType)
                            {
                                case SubFormat.DateTimeCCYYMMDDHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    // Seconds are set to 0, and the "s" format writes
                                    // yyyy-MM-ddTHH:mm:ss with seconds 00.
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, 0).ToString("s");
                                    return res;
                                case SubFormat.DateTimeCCYYMMDDHHMMSS:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(12, 2));
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, sTimeO).ToString("s");
                                    return res;
                                case SubFormat.DateTimeCCYYMMDDHHMMSSFFF:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(12, 2));
                                    // Digits 14-16 are milliseconds, which the constructor accepts
                                    // only in the range 0-999.
                                    sTimeX = Convert.ToInt32(sValue.Substring(14, 3));
                                    // The round-trip "o" format prints seven fractional digits.
                                    // The value's Kind is Unspecified, so no offset suffix
                                    // follows.
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, sTimeO, sTimeX).ToString("o");
                                    return res;
                                case SubFormat.DateTimeCCYYMMDDHHMMSSZHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(12, 2));
                                    // Position 14 holds the sign character for ZoneOffset and
                                    // positions 15-18 hold the offset hours and minutes, so the
                                    // layout is 19 characters long.
                                    string sTimeZ = sValue.Substring(14, 1);
                                    int sTimeZH = Convert.ToInt32(sValue.Substring(15, 2));
                                    int sTimeZM = Convert.ToInt32(sValue.Substring(17, 2));
                                    // For a DateTimeOffset, the "u" format first converts to UTC
                                    // and appends 'Z', so the printed clock time is the local time
                                    // minus the offset.
                                    res = new DateTimeOffset(sYear, sMonth, sDay, sTimeH, sTimeM, sTimeO, ZoneOffset(sTimeZ, sTimeZH, sTimeZM)).ToString("u");
                                    return res;
                                case SubFormat.DateTimeCCYYMMDDHHMMZHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    // Without seconds, the sign sits at position 12 and the offset
                                    // at 13-16.
                                    string sTimeT = sValue.Substring(12, 1);
                                    sTimeZH = Convert.ToInt32(sValue.Substring(13, 2));
                                    sTimeZM = Convert.ToInt32(sValue.Substring(15, 2));
                                    res = new DateTimeOffset(sYear, sMonth, sDay, sTimeH, sTimeM, 0, ZoneOffset(sTimeT, sTimeZH, sTimeZM)).ToString("u");
                                    return res;
                                case SubFormat.DateTimeCCYYMMDDTHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    string Pivot = sValue.Substring(8, 1);
                                    sTimeH = Convert.ToInt32(sValue.Substring(9, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(11, 2));
                                    sTimeZH = Convert.ToInt32(sValue.Substring(13, 2));
                                    sTimeZM = Convert.ToInt32(sValue.Substring(15, 2));
                                    // Positions 9-12 give the hour and minute, and positions 13-16
                                    // give an offset with no sign, always positive. The "s" format
                                    // leaves the offset out, so it affects the result only by
                                    // being valid: more than 14 hours throws and the caller gets
                                    // "".
                                    res = new DateTimeOffset(sYear, sMonth, sDay, sTimeH, sTimeM, 0, new TimeSpan(sTimeZH, sTimeZM, 0)).ToString("s");
                                    return res;
                                case SubFormat.DateTimeDDMMYYHHMM:
                                    sDay = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(8, 2));
                                    // The two-digit year at positions 4-5 is widened through
                                    // Adjust2DigitYear after all fields are read.
                                    sYear = Adjust2DigitYear(sYear);
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, 0).ToString("s");
                                    return res;
                                case SubFormat.DateTimeDDMMCCYYHHMM:
                                    sDay = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 4));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, 0).ToString("s");
                                    return res;
                                case SubFormat.DateTimeMMDDHHMM:
                                    sMonth = Convert.ToInt32(sValue.Substring(0, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(2, 2));
                                    // As with DateMMDD, the year comes from the machine clock at
                                    // call time.
                                    sYear = DateTime.Now.Year;
                                    sTimeH = Convert.ToInt32(sValue.Substring(4, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(6, 2));
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, 0).ToString("s");
                                    return res;
                                case SubFormat.DateTimeYYMMDDHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(4, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(8, 2));
                                    sYear = Adjust2DigitYear(sYear);
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, 0).ToString("s");
                                    return res;
                                case SubFormat.DateTimeYYMMDDHHMMSS:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(4, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(10, 2));
                                    sYear = Adjust2DigitYear(sYear);
                                    // Seconds are at positions 10-11, and the two-digit year is
                                    // widened before the date is built.
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, sTimeO).ToString("s");
                                    return res;
                                case SubFormat.DateTimeYYMMDDHHMMZHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(4, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(8, 2));
                                    // The sign character sits at position 10 and the offset hours
                                    // and minutes at 11-14; the output is converted to UTC by "u".
                                    sTimeZ = sValue.Substring(10, 1);
                                    sYear = Adjust2DigitYear(sYear);
                                    sTimeZH = Convert.ToInt32(sValue.Substring(11, 2));
                                    sTimeZM = Convert.ToInt32(sValue.Substring(13, 2));
                                    res = new DateTimeOffset(sYear, sMonth, sDay, sTimeH, sTimeM, 0, ZoneOffset(sTimeZ, sTimeZH, sTimeZM)).ToString("u");
                                    return res;
                            }
                            // A DateTime subtype with no case above ends here, and the trimmed
                            // input is returned.
                            break;
                        #endregion
                        // Time type. Free-form text is parsed and printed with the current
                        // culture's long time pattern "T". All-digit values are read as HHMM,
                        // HHMMSS, or HHMMSS followed by two more digits.
                        case DataFormat.Time:
                            #region ReFormatValue DataFormat.Time
                            foreach (char ch in sValue) // If not a valid string, try to strip and decode ".NET" date format
                            {
                                if (ch < '0' || ch > '9')
                                    if (DateTimeOffset.TryParse(sValue, out dtoVal))
                                        return dtoVal.ToString("T");
                                    else
                                        return string.Empty;
                            }
                            // The value was trimmed at the start, so this is its full length.
                            switch (sValue.Trim().Length)
                            {
                                case 4:
                                    sTimeH = Convert.ToInt32(sValue.Substring(0, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(2, 2));
                                    // A fixed carrier date holds the time; "T" prints only the
                                    // time, so the carrier date never shows.
                                    res = new DateTime(1999, 1, 1, sTimeH, sTimeM, 0, 0).ToString("T");
                                    return res;
                                case 6:
                                    sTimeH = Convert.ToInt32(sValue.Substring(0, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(2, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(4, 2));
                                    res = new DateTime(1999, 1, 1, sTimeH, sTimeM, sTimeO, 0).ToString("T");
                                    return res;
                                case 8:
                                    sTimeH = Convert.ToInt32(sValue.Substring(0, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(2, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(4, 2));
                                    // The last two digits go in as milliseconds without scaling
                                    // (0-99). "T" shows no fractional seconds, so they do not
                                    // appear in the output.
                                    sTimeX = Convert.ToInt32(sValue.Substring(6, 2));
                                    res = new DateTime(1999, 1, 1, sTimeH, sTimeM, sTimeO, sTimeX).ToString("T");
                                    return res;
                                default:
                                    // Other lengths give the empty string.
                                    return "";
                            }
                        #endregion
                        case DataFormat.Integer:
                            // Integer: parsed with StrToFloat and printed with the default double
                            // format, with no scaling by SubType here, so "00123" gives "123" and
                            // "1.5" gives "1.5".
                            dbl = StrToFloat(sValue);
                            return dbl.ToString();
                        case DataFormat.MoneyInteger:
                            dbl = StrToFloat(sValue);
                            // MoneyInteger: printed with a fixed number of decimal places taken
                            // from the numeric value of SubType, so "1234" with a value of 2 gives
                            // "1234.00".
                            sValue = FormatFloat(dbl, (int)tokenInfo.SubType, '0');
                            return sValue;
                        case DataFormat.N2:
                            // N2 always prints two fixed decimals, so "7" gives "7.00".
                            dbl = StrToFloat(sValue);
                            sValue = FormatFloat(dbl, 2, '0');
                            return sValue;
                        case DataFormat.Real:
                            dbl = StrToFloat(sValue);
                            // Real: with SubType Zero, the double is converted to decimal and
                            // printed, which avoids exponent notation, so 1E-07 prints as
                            // "0.0000001". A value too large for decimal throws, and the method
                            // returns "". Otherwise FormatFloat pads with zeros to the subtype's
                            // count.
                            sValue = (tokenInfo.SubType == SubFormat.Zero) ? ((decimal)dbl).ToString() : FormatFloat(dbl, (int)tokenInfo.SubType, '0');
                            return sValue;
                        case DataFormat.FixedReal:
                        case DataFormat.ForcedReal:
                            dbl = StrToFloat(sValue);
                            // FixedReal and ForcedReal both print exactly the subtype's number of
                            // decimal places, padded with zeros.
                            sValue = FormatFloat(dbl, (int)tokenInfo.SubType, '0');
                            return sValue;
                        case DataFormat.FormattedReal:
                            dbl = StrToFloat(sValue);
                            // FormattedReal: the '#' placeholders drop trailing zeros, so 2.50
                            // with a subtype value of 2 prints "2.5". With SubType Zero, up to ten
                            // decimals are kept, again without trailing zeros.
                            sValue = (tokenInfo.SubType == SubFormat.Zero) ? dbl.ToString("0.##########") : FormatFloat(dbl, (int)tokenInfo.SubType, '#');
                            return sValue;
                        case DataFormat.MoneyReal:
                            dbl = StrToFloat(sValue);
                            // MoneyReal is formatted exactly like FormattedReal.
                            sValue = (tokenInfo.SubType == SubFormat.Zero) ? dbl.ToString("0.##########") : FormatFloat(dbl, (int)tokenInfo.SubType, '#');
                            return sValue;
                    }//switch(tokenInfo.tokenFormat)
                }//if(sVal.Length>0)
                // Reached for empty input, a null token entry, types with no case above and
                // unlisted DateTime subtypes; returns the trimmed text.
                return sValue;
            }
            catch
            {
                // Any failure, including null input, becomes the empty string.
                return "";
            }
        }

        /// <summary>
        /// Unformat a string value.
        /// </summary>
        /// <param name="tokenInfo">Token data.</param>
        /// <param name="sValue">The string to be formatted.</param>
        /// <returns></returns>
        public static string UnFormatValue(ITokenTableEntry tokenInfo, string sValue)
        {
            int sYear;
            int sMonth;
            int sDay;
            int sTime;
            int sTimeH;
            int sTimeM;
            int sTimeX;
            int sTimeO;
            string sToken;
            double dbl = 0;
            // Decodes a value in the compact stored layout into display text. Unlike
            // ReFormatValue, it does not trim before the switch and never tries free-form parsing,
            // so non-digit text in a date layout makes Convert.ToInt32 throw and the result is "".
            // Integer, MoneyInteger and N2 also undo the power-of-ten scaling that FormatValue
            // applies. FormatValue calls this method to rescue date values it cannot parse
            // directly.
            try
            {
                // The untouched input is kept for the final return, used for empty or null input,
                // a null token entry and types with no case below, such as GetList.
                sToken = sValue;
                if (string.IsNullOrEmpty(sValue) == false && tokenInfo != null)
                //Don't change 'empty' string to something else
                {
                    switch (tokenInfo.DataType)
                    {
                        case DataFormat.Deactivate:
                        case DataFormat.Unformatted:
                            // Deactivate and Unformatted pass through untouched, white space
                            // included.
                            return sValue;
                        case DataFormat.String:
                            // String values only lose surrounding white space.
                            return sValue.Trim();
                        case DataFormat.Date:
                            switch (tokenInfo.SubType)
                            {
                                case SubFormat.DateYYMMDD:
                                case SubFormat.DateCentury:
                                case SubFormat.DateCCYYMMDD:
                                    // Only trailing white space is removed, so a leading blank
                                    // changes the length and the value gives "". After that,
                                    // length picks the layout as in ReFormatValue.
                                    sValue = sValue.TrimEnd();
                                    switch (sValue.Length)
                                    {
                                        case 2:
                                            // Two characters are returned unchanged.
                                            return (sValue); // let's not return anything until it's close
                                        //no years without month
                                        case 6:
                                            sYear = Convert.ToInt32(sValue.Substring(0, 2));
                                            sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                            sDay = Convert.ToInt32(sValue.Substring(4, 2));
                                            sYear = Adjust2DigitYear(sYear);
                                            break;
                                        case 8:
                                            sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                            sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                            sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                            break;
                                        default:
                                            return string.Empty;
                                    }
                                    break;
                                case SubFormat.DateCCYYMM:
                                    // The fixed layouts below read from the start of the untrimmed
                                    // value. Extra characters at the end are ignored; too few make
                                    // Substring throw, and the catch returns "".
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = 1;
                                    break;
                                case SubFormat.DateMMDDCCYY:
                                    sMonth = Convert.ToInt32(sValue.Substring(0, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 4));
                                    break;
                                case SubFormat.DateMMDDYY:
                                    sMonth = Convert.ToInt32(sValue.Substring(0, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 2));
                                    sYear = Adjust2DigitYear(sYear);
                                    break;
                                case SubFormat.DateMMDD:
                                    sMonth = Convert.ToInt32(sValue.Substring(0, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(2, 2));
                                    // The year comes from the machine clock at call time.
                                    sYear = DateTime.Now.Year;
                                    break;
                                case SubFormat.DateMMYY:
                                    sMonth = Convert.ToInt32(sValue.Substring(0, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(2, 2));
                                    sDay = 1;
                                    sYear = Adjust2DigitYear(sYear);
                                    break;
                                case SubFormat.DateDDMMCCYY:
                                    sDay = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 4));
                                    break;
                                case SubFormat.DateDDMMYY:
                                    sDay = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 2));
                                    sYear = Adjust2DigitYear(sYear);
                                    break;
                                default:
                                    return string.Empty;
                            }
                            // Built at midnight and printed in the current culture's short date
                            // pattern, which is the form FormatValue's second attempt passes to
                            // Convert.ToDateTime.
                            DateTime tempDate = new DateTime(sYear, sMonth, sDay);
                            string res;
                            res = tempDate.ToString("d");
                            return res;
                        case DataFormat.DateY2K:
                            //CCYYMMDD
                            sValue = sValue.TrimEnd();
                            // DateY2K ignores SubType and decodes by length after trimming the
                            // end: 2 characters come back unchanged, 6 are read as YYMMDD, 8 as
                            // CCYYMMDD, and anything else gives "".
                            switch (sValue.Length)
                            {
                                case 2:
                                    return (sValue); // let's not return anything until it's close
                                //no years without month
                                case 6:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(4, 2));
                                    sYear = Adjust2DigitYear(sYear);
                                    tempDate = new DateTime(sYear, sMonth, sDay);
                                    res = tempDate.ToString("d");
                                    return res;
                                case 8:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    tempDate = new DateTime(sYear, sMonth, sDay);
                                    res = tempDate.ToString("d");
                                    return res;
                                default:
                                    return "";
                            }
                        case DataFormat.DateTime:
                            // DateTime subtypes use the same fixed positions as ReFormatValue, but
                            // an unlisted subtype returns "" here instead of the input.
                            switch (tokenInfo.SubType)
                            {
                                case SubFormat.DateTimeCCYYMMDDHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, 0).ToString("s");
                                    return res;
                                case SubFormat.DateTimeCCYYMMDDHHMMSS:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(12, 2));
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, sTimeO).ToString("s");
                                    return res;
                                case SubFormat.DateTimeCCYYMMDDHHMMSSFFF:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(12, 2));
                                    sTimeX = Convert.ToInt32(sValue.Substring(14, 3));
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, sTimeO, sTimeX).ToString("o");
                                    return res;
                                case SubFormat.DateTimeCCYYMMDDHHMMSSZHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(12, 2));
                                    // The sign is at position 14 and the offset at 15-18. Traced
                                    // for a time of 12:00:00 with "+0200": ZoneOffset gives +2
                                    // hours and "u" converts to UTC, printing 10:00:00 followed by
                                    // Z. With "-0530", the printed time would be 17:30:00Z.
                                    string sTimeZ = sValue.Substring(14, 1);
                                    int sTimeZH = Convert.ToInt32(sValue.Substring(15, 2));
                                    int sTimeZM = Convert.ToInt32(sValue.Substring(17, 2));
                                    res = new DateTimeOffset(sYear, sMonth, sDay, sTimeH, sTimeM, sTimeO, ZoneOffset(sTimeZ, sTimeZH, sTimeZM)).ToString("u");
                                    return res;
                                case SubFormat.DateTimeCCYYMMDDHHMMZHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    // Without seconds, the sign is at position 12 and the offset
                                    // at 13-16.
                                    string sTimeT = sValue.Substring(12, 1);
                                    sTimeZH = Convert.ToInt32(sValue.Substring(13, 2));
                                    sTimeZM = Convert.ToInt32(sValue.Substring(15, 2));
                                    res = new DateTimeOffset(sYear, sMonth, sDay, sTimeH, sTimeM, 0, ZoneOffset(sTimeT, sTimeZH, sTimeZM)).ToString("u");
                                    return res;
                                case SubFormat.DateTimeCCYYMMDDTHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 4));
                                    sMonth = Convert.ToInt32(sValue.Substring(4, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(6, 2));
                                    // The ninth character is skipped in the same way. Digits 9 to
                                    // 12 give the hour and minute.
                                    string Pivot = sValue.Substring(8, 1);
                                    sTimeH = Convert.ToInt32(sValue.Substring(9, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(11, 2));
                                    // Any characters after position 12 are ignored, and the result
                                    // is a plain "s" date-time with no offset involved, unlike
                                    // ReFormatValue, which also reads an offset from positions
                                    // 13-16.
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, 0).ToString("s");
                                    return res;
                                case SubFormat.DateTimeDDMMYYHHMM:
                                    sDay = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(8, 2));
                                    sYear = Adjust2DigitYear(sYear);
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, 0).ToString("s");
                                    return res;
                                case SubFormat.DateTimeDDMMCCYYHHMM:
                                    sDay = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sYear = Convert.ToInt32(sValue.Substring(4, 4));
                                    sTimeH = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(10, 2));
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, 0).ToString("s");
                                    return res;
                                case SubFormat.DateTimeMMDDHHMM:
                                    sMonth = Convert.ToInt32(sValue.Substring(0, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(2, 2));
                                    // The year comes from the machine clock at call time.
                                    sYear = DateTime.Now.Year;
                                    sTimeH = Convert.ToInt32(sValue.Substring(4, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(6, 2));
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, 0).ToString("s");
                                    return res;
                                case SubFormat.DateTimeYYMMDDHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(4, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(8, 2));
                                    sYear = Adjust2DigitYear(sYear);
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, 0).ToString("s");
                                    return res;
                                case SubFormat.DateTimeYYMMDDHHMMSS:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(4, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(10, 2));
                                    sYear = Adjust2DigitYear(sYear);
                                    res = new DateTime(sYear, sMonth, sDay, sTimeH, sTimeM, sTimeO).ToString("s");
                                    return res;
                                case SubFormat.DateTimeYYMMDDHHMMZHHMM:
                                    sYear = Convert.ToInt32(sValue.Substring(0, 2));
                                    sMonth = Convert.ToInt32(sValue.Substring(2, 2));
                                    sDay = Convert.ToInt32(sValue.Substring(4, 2));
                                    sTimeH = Convert.ToInt32(sValue.Substring(6, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(8, 2));
                                    sTimeZ = sValue.Substring(10, 1);
                                    sYear = Adjust2DigitYear(sYear);
                                    sTimeZH = Convert.ToInt32(sValue.Substring(11, 2));
                                    sTimeZM = Convert.ToInt32(sValue.Substring(13, 2));
                                    // The sign sits at position 10 and the offset at 11-14; the
                                    // value is printed in UTC with "u".
                                    return new DateTimeOffset(sYear, sMonth, sDay, sTimeH, sTimeM, 0, ZoneOffset(sTimeZ, sTimeZH, sTimeZM)).ToString("u");
                                default:
                                    // Any other DateTime subtype gives "".
                                    return string.Empty;
                            }
                        case DataFormat.Time:
                            // Time is decoded by the raw, untrimmed length: 4, 6, 8 or 9 digits.
                            // Any other length, including one padded with blanks, gives "".
                            switch (sValue.Length)
                            {
                                case 4:
                                    sTimeH = Convert.ToInt32(sValue.Substring(0, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(2, 2));
                                    res = new DateTime(1999, 1, 1, sTimeH, sTimeM, 0, 0).ToString("T");
                                    return res;
                                case 6:
                                    sTimeH = Convert.ToInt32(sValue.Substring(0, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(2, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(4, 2));
                                    res = new DateTime(1999, 1, 1, sTimeH, sTimeM, sTimeO, 0).ToString("T");
                                    return res;
                                case 8:
                                    sTimeH = Convert.ToInt32(sValue.Substring(0, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(2, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(4, 2));
                                    sTimeX = Convert.ToInt32(sValue.Substring(6, 2));
                                    // Traced: "12304550" gives 12:30:45 and 50 hundredths, which
                                    // is 500 ms. The long time pattern "T" omits the fraction, so
                                    // the text shows only 12:30:45 in the culture's form.
                                    sTimeX = sTimeX * 10; //convert to millisecond
                                    res = new DateTime(1999, 1, 1, sTimeH, sTimeM, sTimeO, sTimeX).ToString("T");
                                    return res;
                                case 9:
                                    sTimeH = Convert.ToInt32(sValue.Substring(0, 2));
                                    sTimeM = Convert.ToInt32(sValue.Substring(2, 2));
                                    sTimeO = Convert.ToInt32(sValue.Substring(4, 2));
                                    // Nine digits carry three digits of milliseconds, used as they
                                    // are.
                                    sTimeX = Convert.ToInt32(sValue.Substring(6, 3));
                                    res = new DateTime(1999, 1, 1, sTimeH, sTimeM, sTimeO, sTimeX).ToString("T");
                                    return res;
                                default:
                                    return "";
                            }
                        case DataFormat.Integer:
                            dbl = StrToFloat(sValue);
                            // Undoes FormatValue's scaling by dividing by 10 to the power of
                            // SubType's numeric value, so "12345" with 2 gives 123.45, printed
                            // with the default double format.
                            dbl = dbl / Math.Pow(10, (int)tokenInfo.SubType);
                            return dbl.ToString();
                        case DataFormat.MoneyInteger:
                            dbl = StrToFloat(sValue);
                            // Same division, then printed with the subtype's number of fixed
                            // decimals: "12300" with 2 gives 123, printed as "123.00".
                            dbl = dbl / Math.Pow(10, (int)tokenInfo.SubType);
                            sValue = FormatFloat(dbl, (int)tokenInfo.SubType, '0');
                            return sValue;
                        case DataFormat.N2:
                            dbl = StrToFloat(sValue);
                            // N2 always divides by 100: "12345" gives "123.45" and "5" gives
                            // "0.05".
                            dbl = dbl / 100;
                            sValue = FormatFloat(dbl, 2, '0');
                            return sValue;
                        case DataFormat.Real:
                            dbl = StrToFloat(sValue);
                            // Real and the remaining numeric kinds are formatted as in
                            // ReFormatValue, with no scaling.
                            sValue = (tokenInfo.SubType == SubFormat.Zero) ? ((decimal)dbl).ToString() : FormatFloat(dbl, (int)tokenInfo.SubType, '0');
                            return sValue;
                        case DataFormat.FixedReal:
                        case DataFormat.ForcedReal:
                            dbl = StrToFloat(sValue);
                            sValue = FormatFloat(dbl, (int)tokenInfo.SubType, '0');
                            return sValue;
                        case DataFormat.FormattedReal:
                            dbl = StrToFloat(sValue);
                            sValue = (tokenInfo.SubType == SubFormat.Zero) ? dbl.ToString("0.##########") : FormatFloat(dbl, (int)tokenInfo.SubType, '#');
                            return sValue;
                        case DataFormat.MoneyReal:
                            dbl = StrToFloat(sValue);
                            sValue = (tokenInfo.SubType == SubFormat.Zero) ? dbl.ToString("0.##########") : FormatFloat(dbl, (int)tokenInfo.SubType, '#');
                            return sValue;
                    }//switch(tokenInfo.tokenFormat)
                }//if(sVal.Length>0)
                // The original, untrimmed input.
                return sToken;
            }
            catch
            {
                // Any failure gives the empty string.
                return "";
            }
        }

        /// <summary>
        /// The method formats the token (already reformatted in old style) to payer's specs. 
        /// """Convert"""
        /// </summary>
        /// <param name="tokenInfo">The data on the token that will house the value.</param>
        /// <param name="sValue">Token value before formatting.</param>
        /// <returns>Return the formatted token value.</returns>
        public static string FormatValue(ITokenTableEntry tokenInfo, string sValue)
        {
            // Writes a display or stored value in the token's compact output layout and pads it to
            // MinLength. Integer, MoneyInteger and N2 are scaled up, the inverse of UnFormatValue.
            // A failure not caught by the inner retry loops, such as a Time value that does not
            // parse, returns the empty string for the whole call.
            try
            {
                int i;
                double dbl;
                // Starts as the input, so an unknown type, an unknown subtype, or a date that
                // fails both attempts is written unchanged, though still padded to MinLength.
                string sToken = sValue;
                if (string.IsNullOrEmpty(sValue) == false && tokenInfo != null)
                //Don't 'format' empty string to something else
                {
                    switch (tokenInfo.DataType)
                    {
                        case DataFormat.Deactivate:
                        case DataFormat.String:
                        case DataFormat.Unformatted:
                            // Deactivate, String and Unformatted values pass through as given.
                            sToken = sValue;
                            break;
                        case DataFormat.Date:
                            // The first pass parses the value with Convert.ToDateTime under the
                            // current culture. If that throws, the catch replaces sValue with
                            // UnFormatValue's decoding of the compact digits, a short date string,
                            // and the second pass parses that. If both passes fail, sToken keeps
                            // the original input.
                            for (i = 0; i < 2; i++) // Second time through is with reversed value
                            {
                                try
                                {
                                    switch (tokenInfo.SubType)
                                    {
                                        case SubFormat.DateYYMMDD:
                                            sToken = Convert.ToDateTime(sValue).ToString("yyMMdd");
                                            break;
                                        case SubFormat.DateCentury:
                                            // Century keeps the first two digits of the four-digit
                                            // year: 1999 gives "19" and 2005 gives "20".
                                            sToken = Convert.ToDateTime(sValue).ToString("yyyyMMdd").Substring(0, 2);
                                            break;
                                        case SubFormat.DateCCYYMMDD:
                                            sToken = Convert.ToDateTime(sValue).ToString("yyyyMMdd");
                                            break;
                                        case SubFormat.DateCCYYMM:
                                            sToken = Convert.ToDateTime(sValue).ToString("yyyyMM");
                                            break;
                                        case SubFormat.DateMMDDCCYY:
                                            sToken = Convert.ToDateTime(sValue).ToString("MMddyyyy");
                                            break;
                                        case SubFormat.DateMMDDYY:
                                            sToken = Convert.ToDateTime(sValue).ToString("MMddyy");
                                            break;
                                        case SubFormat.DateMMDD:
                                            sToken = Convert.ToDateTime(sValue).ToString("MMdd");
                                            break;
                                        case SubFormat.DateMMYY:
                                            sToken = Convert.ToDateTime(sValue).ToString("MMyy");
                                            break;
                                        case SubFormat.DateDDMMCCYY:
                                            sToken = Convert.ToDateTime(sValue).ToString("ddMMyyyy");
                                            break;
                                        case SubFormat.DateDDMMYY:
                                            sToken = Convert.ToDateTime(sValue).ToString("ddMMyy");
                                            break;
                                    }
                                }
                                catch
                                {
                                    sValue = UnFormatValue(tokenInfo, sValue);
                                }
                            }
                            break;
                        case DataFormat.DateTime:
                            // DateTime follows the same two-pass scheme with DateTimeOffset.Parse,
                            // which assumes the local offset when the text has none; that offset
                            // is what the zone layouts print.
                            for (i = 0; i < 2; i++) // Second time through is with reversed value
                            {
                                try
                                {
                                    switch (tokenInfo.SubType)
                                    {
                                        case SubFormat.DateTimeCCYYMMDDHHMM:
                                            sToken = DateTimeOffset.Parse(sValue).ToString("yyyyMMddHHmm");
                                            break;
                                        case SubFormat.DateTimeCCYYMMDDHHMMSS:
                                            sToken = DateTimeOffset.Parse(sValue).ToString("yyyyMMddHHmmss");
                                            break;
                                        case SubFormat.DateTimeCCYYMMDDHHMMSSFFF:
                                            sToken = DateTimeOffset.Parse(sValue).ToString("yyyyMMddHHmmssfff");
                                            break;
                                        case SubFormat.DateTimeCCYYMMDDHHMMSSZHHMM:
                                            // In the custom pattern, 'Z' is not a specifier and is
                                            // copied literally, while the run of 'z' writes the
                                            // parsed or local offset.
                                            sToken = DateTimeOffset.Parse(sValue).ToString("yyyyMMddHHmmssZzzz");
                                            break;
                                        case SubFormat.DateTimeCCYYMMDDHHMMZHHMM:
                                            sToken = DateTimeOffset.Parse(sValue).ToString("yyyyMMddHHmmZzzz");
                                            break;
                                        case SubFormat.DateTimeCCYYMMDDTHHMM:
                                            // 'T' is copied literally between the date and the
                                            // time.
                                            sToken = DateTimeOffset.Parse(sValue).ToString("yyyyMMddTHHmm");
                                            break;
                                        case SubFormat.DateTimeDDMMYYHHMM:
                                            sToken = DateTimeOffset.Parse(sValue).ToString("ddMMyyHHmm");
                                            break;
                                        case SubFormat.DateTimeDDMMCCYYHHMM:
                                            sToken = DateTimeOffset.Parse(sValue).ToString("ddMMyyyyHHmm");
                                            break;
                                        case SubFormat.DateTimeMMDDHHMM:
                                            sToken = DateTimeOffset.Parse(sValue).ToString("MMddHHmm");
                                            break;
                                        case SubFormat.DateTimeYYMMDDHHMM:
                                            sToken = DateTimeOffset.Parse(sValue).ToString("yyMMddHHmm");
                                            break;
                                        case SubFormat.DateTimeYYMMDDHHMMSS:
                                            sToken = DateTimeOffset.Parse(sValue).ToString("yyMMddHHmmss");
                                            break;
                                        case SubFormat.DateTimeYYMMDDHHMMZHHMM:
                                            sToken = DateTimeOffset.Parse(sValue).ToString("yyMMddHHmmZzzz");
                                            break;
                                    }
                                }
                                catch
                                {
                                    sValue = UnFormatValue(tokenInfo, sValue);
                                }
                            }
                            break;
                        // DateY2K always writes CCYYMMDD and leaves the loop after the first
                        // success.
                        case DataFormat.DateY2K:
                            for (i = 0; i < 2; i++) // Second time through is with reversed value
                            {
                                try
                                {
                                    sToken = Convert.ToDateTime(sValue).ToString("yyyyMMdd");
                                    break;
                                }
                                catch
                                {
                                    sValue = UnFormatValue(tokenInfo, sValue);
                                }
                            }
                            break;
                        // Time has no retry: a value that Convert.ToDateTime rejects throws to the
                        // outer catch, and the whole call returns "". Subtypes other than the two
                        // listed leave sToken as the input.
                        case DataFormat.Time:
                            switch (tokenInfo.SubType)
                            {
                                case SubFormat.TimeHHMM:
                                    sToken = Convert.ToDateTime(sValue).ToString("HHmm");
                                    break;
                                case SubFormat.TimeHHMMSS:
                                    sToken = Convert.ToDateTime(sValue).ToString("HHmmss");
                                    break;
                            }
                            break;
                        case DataFormat.Integer:
                        case DataFormat.MoneyInteger:
                            // The value is scaled up by 10 to the power of the subtype and rounded
                            // to a whole number before it is written. Worked example: "123.45" with
                            // a subtype of 2 gives 12345. UnFormatValue applies the inverse division.
                            dbl = StrToFloat(sValue) * Math.Pow(10, (int)tokenInfo.SubType);
                            // With 0 places, FormatFloat uses the pattern "0.", which prints the
                            // scaled value with no decimal separator.
                            sToken = FormatFloat(dbl, 0, '0');
                            break;
                        case DataFormat.N2:
                            // N2 always has two implied places: "1.5" becomes "150" and "7"
                            // becomes "700".
                            dbl = StrToFloat(sValue) * 100;
                            sToken = FormatFloat(dbl, 0, '0');
                            break;
                        case DataFormat.Real:
                        case DataFormat.FixedReal:
                        case DataFormat.FormattedReal:
                        case DataFormat.MoneyReal:
                            dbl = StrToFloat(sValue);
                            // The '#' placeholders drop trailing zeros, so with a subtype value of
                            // 2, 2.50 prints "2.5" and 3.0 prints "3". SubType Zero prints the
                            // decimal form without exponent notation.
                            sToken = (tokenInfo.SubType == SubFormat.Zero) ? ((decimal)dbl).ToString() : FormatFloat(dbl, (int)tokenInfo.SubType, '#');
                            break;
                        case DataFormat.ForcedReal:
                            dbl = StrToFloat(sValue);
                            sToken = FormatFloat(dbl, (int)tokenInfo.SubType, '0');
                            // The "0." pattern prints no separator when the count is zero, so
                            // ForcedReal appends "." itself: 7 with SubType Zero gives "7.", while
                            // a count of 2 gives "7.00".
                            if (tokenInfo.SubType == SubFormat.Zero) sToken += ".";
                            break;
                        case DataFormat.GetList:
                            // GetList values pass through unchanged.
                            sToken = sValue;
                            break;
                    }//switch(tokenInfo.tokenFormat)
                    // Check minimum length and adjust appropriately
                    if (tokenInfo.MinLength > 0)
                    {
                        // Shorter values are padded to MinLength. Numeric, date and time types are
                        // padded on the left with zeros, so "123" with MinLength 6 gives "000123";
                        // other types are padded on the right with spaces. Longer values are never
                        // cut. Empty input never reaches this step, so it stays empty instead of
                        // becoming a run of zeros or spaces.
                        int iLength = sToken.Length;
                        if (iLength < tokenInfo.MinLength)
                        {
                            switch (tokenInfo.DataType)
                            {
                                case DataFormat.Time:
                                case DataFormat.DateTime:
                                case DataFormat.Date:
                                case DataFormat.DateY2K:
                                case DataFormat.ForcedReal:
                                case DataFormat.Integer:
                                case DataFormat.MoneyInteger:
                                case DataFormat.N2:
                                case DataFormat.Real:
                                case DataFormat.FixedReal:
                                case DataFormat.FormattedReal:
                                case DataFormat.MoneyReal:
                                    sToken = sToken.PadLeft(tokenInfo.MinLength, '0');
                                    break;
                                default:
                                    sToken = sToken.PadRight(tokenInfo.MinLength, ' ');
                                    break;
                            }
                        }
                    }
                }

                return sToken;
            }
            catch
            {
                // Any exception that escapes the inner loops gives the empty string.
                return "";
            }
        }

        #endregion

        #endregion

        #endregion

        #region Local

        #region Private

        #region Support functions

        /// <summary>
        /// Process a 2-digit year value.
        /// </summary>
        /// <param name="iYear">2-digit year value.</param>
        /// <returns>4-digit year value.</returns>
        private static int Adjust2DigitYear(int iYear)
        {
            // Pivot at Y2K_CUTOFF: 59 gives 2059, 60 gives 1960, 0 gives 2000 and 99 gives 1999.
            // Callers pass the value of a two-character field.
            if (iYear >= Y2K_CUTOFF) // if value is lower than earliest expected date (such as 1953) add century
                iYear = 1900 + iYear;
            else
                iYear = 2000 + iYear;
            return iYear;
        }

        /// <summary>
        /// The zone offset of a date-time value: its hours and minutes, negative after a '-' sign.
        /// </summary>
        private static TimeSpan ZoneOffset(string sSign, int iHours, int iMinutes)
        {
            // Hours and minutes come straight from the digit fields. A TimeSpan with more than 23
            // hours is still valid here, but DateTimeOffset rejects offsets beyond 14 hours, so
            // the caller's constructor throws.
            TimeSpan offset = new TimeSpan(iHours, iMinutes, 0);
            // Only the exact string "-" negates: ("-", 5, 30) gives -05:30, while "+", a blank or
            // any other character gives a positive offset.
            return sSign == "-" ? offset.Negate() : offset;
        }

        #endregion

        #endregion

        #endregion

        #endregion
    }
}
