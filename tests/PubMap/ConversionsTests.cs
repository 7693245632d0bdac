/*
 * Unit tests of the static Conversions helpers. They cover parsing strings into numbers, booleans,
 * money and Y2K dates, comparing values by comparison type or by operator, and formatting values
 * to and from a token's data type and subtype. The constructor sets en-US on the test thread, and
 * Dispose puts back the culture it found. xUnit builds and disposes a new instance around each
 * test, so the culture change never outlives a test.
 */
using System;
using System.Globalization;
using System.Threading;
using Obdalia.Examples.FormatMapper;
using Obdalia.Pub.Map;
using Xunit;

namespace Obdalia.Tests.PubMap
{
    public class ConversionsTests : IDisposable
    {
        /// <summary>
        /// Captured when the instance is built, before the constructor body switches cultures, so
        /// Dispose can restore it.
        /// </summary>
        private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        public ConversionsTests()
        {
            // Dates and numbers are read and written in the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }

        [Fact]
        public void Strings_convert_to_numbers_booleans_money_and_dates()
        {
            // The currency sign and the grouping comma are accepted, and the fraction is dropped
            // from the integer.
            Assert.Equal(1234, Conversions.StrToInt("$1,234.50"));
            Assert.Equal(-3.5, Conversions.StrToFloat("-3.5kg"));
            Assert.Equal(1234.5678m, Conversions.StrToDecimal("1,234.5678"));
            // Surrounding spaces are ignored, and -1 counts as true.
            Assert.True(Conversions.StrToBool(" -1 "));
            // The second argument sets the decimal places, so 12.5 is written with three.
            Assert.Equal("$12.500", Conversions.StrToMoney("12.5", 3));
            // Year 59 falls in the 2000s, while year 60 falls in the 1900s in the cutoff test
            // below.
            Assert.Equal(new DateTime(2059, 12, 31), Conversions.StrToDateY2K("591231"));
        }

        [Fact]
        public void Number_conversions_fall_back_to_the_leading_number_or_zero()
        {
            Assert.Equal(12, Conversions.StrToInt("12abc"));
            // Only a number at the start is read, so text before the digits gives 0.
            Assert.Equal(0, Conversions.StrToInt("abc12"));
            Assert.Equal(0, Conversions.StrToFloat(" "));
            Assert.False(Conversions.StrToBool("YES"));
            // 1 plus 3/4 gives 1.75.
            Assert.Equal(1.75, Conversions.StrWithFractionsToReal("1 3/4"));
            // Only the first run of digits is kept; the 34 after c is dropped.
            Assert.Equal("12", Conversions.StripLetters("ab12c34"));
            // The b before the start position stays, and only the later one is replaced.
            Assert.Equal("abcaXc", Conversions.ReplaceStrings("abcabc", "b", "X", 3));
        }

        [Fact]
        public void Money_without_decimal_places_uses_the_currency_digits_and_bad_input_throws()
        {
            // Zero places falls back to the currency's two digits, and the midpoint 7.125 rounds
            // up to 7.13 rather than to the even 7.12.
            Assert.Equal("$7.13", Conversions.StrToMoney("7.125", 0));
            Assert.Throws<TokenMapperException>(() => Conversions.StrToMoney("seven", 2));
            // The amount is read in US notation whatever the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // Under de-DE the dot would be a group separator, yet the result is still 12.5 with
            // three places.
            Assert.Equal("$12.500", Conversions.StrToMoney("12.5", 3));
        }

        [Fact]
        public void Y2K_dates_follow_the_cutoff_and_reject_impossible_dates()
        {
            Assert.Equal(new DateTime(1960, 1, 1), Conversions.StrToDateY2K("600101"));
            // Eight digits are read as century, year, month and day, and m/d/yy with year 53 lands
            // in 2053.
            Assert.Equal(new DateTime(2024, 3, 7), Conversions.StrToDateY2K("20240307"));
            Assert.Equal(new DateTime(2053, 3, 7), Conversions.StrToDateY2K("3/7/53"));
            // A month of 13 gives null, while a well-formed date with an impossible day, 30
            // February, throws.
            Assert.Null(Conversions.StrToDateY2K("20241301"));
            Assert.Null(Conversions.StrToDateY2K("not a date"));
            Assert.Throws<TokenMapperException>(() => Conversions.StrToDateY2K("20240230"));
        }

        [Fact]
        public void Comparison_types_compare_as_text_or_as_numbers_within_the_tolerance()
        {
            Assert.True(Conversions.GetCompareResults("", "x", ComparisonType.Blank));
            Assert.True(Conversions.GetCompareResults("abc", "x", ComparisonType.NotBlank));
            Assert.True(Conversions.GetCompareResults("aBc", "B", ComparisonType.InStringCI));
            // The two values differ by less than the tolerance, so they count as equal and the
            // first is not greater than 1.
            Assert.True(Conversions.GetCompareResults("1.000001", "1.000002", ComparisonType.NumberEqual));
            Assert.False(Conversions.GetCompareResults("1.000001", "1", ComparisonType.NumberGreaterThan));
            // Text that is not a number still takes part in numeric comparison, and here it is
            // less than 1.
            Assert.True(Conversions.GetCompareResults("abc", "1", ComparisonType.NumberLessThan));
            Assert.Throws<TokenMapperException>(() => Conversions.GetCompareResults(null, "a", ComparisonType.StringEqualCI));
        }

        [Fact]
        public void Operator_comparisons_are_numeric_when_both_sides_are_numbers()
        {
            // Both sides are numbers, so 10 beats 9, where a text comparison would put "10" first.
            Assert.True(Conversions.GetCompareResults("10", "9", ">"));
            // "9x" is not a number, so the sides compare as text and "10" sorts before "9x".
            Assert.False(Conversions.GetCompareResults("10", "9x", ">"));
            // A trailing minus sign is read as a negative number, so "5-" equals "-5".
            Assert.True(Conversions.GetCompareResults("5-", "-5", "="));
            // By default an empty side equals "0"; passing false as the fourth argument turns this
            // off.
            Assert.True(Conversions.GetCompareResults("", "0", "="));
            Assert.False(Conversions.GetCompareResults("", "0", "=", false));
            // "==" is not an operator these comparisons take, so the result is false.
            Assert.False(Conversions.GetCompareResults("1", "1", "=="));
        }

        [Fact]
        public void Values_are_formatted_unformatted_and_reformatted_by_token_type()
        {
            SimpleToken n2 = new SimpleToken { DataType = DataFormat.N2 };
            // N2 has two implied decimals, so 12.34 is written as 1234 and read back as 12.34.
            Assert.Equal("1234", Conversions.FormatValue(n2, "12.34"));
            Assert.Equal("12.34", Conversions.UnFormatValue(n2, "1234"));
            // Spaces are trimmed and the value is padded out to two decimals.
            Assert.Equal("12.30", Conversions.ReFormatValue(n2, " 12.3 "));

            SimpleToken date = new SimpleToken { DataType = DataFormat.DateY2K };
            // DateY2K writes CCYYMMDD and reads back the en-US short date; a six-digit YYMMDD
            // value is accepted as well.
            Assert.Equal("20240307", Conversions.FormatValue(date, "3/7/2024"));
            Assert.Equal("3/7/2024", Conversions.UnFormatValue(date, "20240307"));
            Assert.Equal("3/7/2024", Conversions.ReFormatValue(date, "240307"));
        }

        [Fact]
        public void Formatting_rules_of_the_token_types()
        {
            // Implied decimals from the subtype, zero padding to the minimum length.
            Assert.Equal("0012345", Conversions.FormatValue(new SimpleToken { DataType = DataFormat.Integer, SubType = (SubFormat)2, MinLength = 7 }, "123.45"));
            // 0.125 times 100 is 12.5, which rounds up to 13.
            Assert.Equal("13", Conversions.FormatValue(new SimpleToken { DataType = DataFormat.Integer, SubType = (SubFormat)2 }, "0.125"));
            // 12345 divided by 100 gives 123.45.
            Assert.Equal("123.45", Conversions.UnFormatValue(new SimpleToken { DataType = DataFormat.MoneyInteger, SubType = (SubFormat)2 }, "12345"));
            // Strings are padded on the right with spaces up to the minimum length.
            Assert.Equal("AB   ", Conversions.FormatValue(new SimpleToken { DataType = DataFormat.String, MinLength = 5 }, "AB"));
            // Subtype zero: a forced real keeps its point, a real drops trailing zeros.
            Assert.Equal("12.", Conversions.FormatValue(new SimpleToken { DataType = DataFormat.ForcedReal }, "12"));
            Assert.Equal("1.5", Conversions.ReFormatValue(new SimpleToken { DataType = DataFormat.Real }, "1.50"));
            // Subtype 3 does not pad 2.5 out to three decimals.
            Assert.Equal("2.5", Conversions.ReFormatValue(new SimpleToken { DataType = DataFormat.FormattedReal, SubType = (SubFormat)3 }, "2.5"));
            // Eight time digits end in hundredths.
            Assert.Equal("12:34:56 PM", Conversions.UnFormatValue(new SimpleToken { DataType = DataFormat.Time }, "12345678"));
            // Empty values stay empty, impossible dates become "".
            Assert.Equal("", Conversions.FormatValue(new SimpleToken { DataType = DataFormat.N2, MinLength = 4 }, ""));
            // 30 February is impossible, so the result is an empty string.
            Assert.Equal("", Conversions.ReFormatValue(new SimpleToken { DataType = DataFormat.Date, SubType = SubFormat.DateMMDD }, "0230"));
        }

        [Fact]
        public void Date_and_time_layouts_read_month_day_year_and_zone_sign()
        {
            SimpleToken date = new SimpleToken { DataType = DataFormat.Date, SubType = SubFormat.DateMMDD };
            SimpleToken dateTime = new SimpleToken { DataType = DataFormat.DateTime };
            int year = DateTime.Now.Year;
            // Without a year the current year is taken.
            Assert.Equal(new DateTime(year, 3, 7).ToString("d"), Conversions.ReFormatValue(date, "0307"));
            Assert.Equal(new DateTime(year, 3, 7).ToString("d"), Conversions.UnFormatValue(date, "0307"));
            dateTime.SubType = SubFormat.DateTimeMMDDHHMM;
            Assert.Equal(year + "-03-07T12:30:00", Conversions.ReFormatValue(dateTime, "03071230"));
            Assert.Equal(year + "-03-07T12:30:00", Conversions.UnFormatValue(dateTime, "03071230"));
            // YYMMDDHHMM, as FormatValue writes it.
            dateTime.SubType = SubFormat.DateTimeYYMMDDHHMM;
            Assert.Equal("2403071230", Conversions.FormatValue(dateTime, "2024-03-07T12:30:00"));
            Assert.Equal("2024-03-07T12:30:00", Conversions.ReFormatValue(dateTime, "2403071230"));
            // The output is in ISO form, with T between the date and the time.
            Assert.Equal("2024-03-25T12:30:00", Conversions.UnFormatValue(dateTime, "2403251230"));
            // CCYYMMDDTHHMM has no offset.
            dateTime.SubType = SubFormat.DateTimeCCYYMMDDTHHMM;
            Assert.Equal("2024-03-07T12:30:00", Conversions.UnFormatValue(dateTime, "20240307T1230"));
            // The zone sign decides the direction of the offset; the result is in UTC.
            dateTime.SubType = SubFormat.DateTimeCCYYMMDDHHMMSSZHHMM;
            // 12:30 at -0500 is 17:30 UTC, five hours later; at +0500 it is 07:30. The result
            // takes the universal sortable form ending in Z.
            Assert.Equal("2024-03-07 17:30:00Z", Conversions.UnFormatValue(dateTime, "20240307123000-0500"));
            Assert.Equal("2024-03-07 07:30:00Z", Conversions.UnFormatValue(dateTime, "20240307123000+0500"));
            dateTime.SubType = SubFormat.DateTimeCCYYMMDDHHMMZHHMM;
            // A half-hour offset works too: 12:30 plus 5:30 gives 18:00 UTC.
            Assert.Equal("2024-03-07 18:00:00Z", Conversions.UnFormatValue(dateTime, "202403071230-0530"));
            dateTime.SubType = SubFormat.DateTimeYYMMDDHHMMZHHMM;
            Assert.Equal("2024-03-07 17:30:00Z", Conversions.UnFormatValue(dateTime, "2403071230-0500"));
            Assert.Equal("2024-03-07 07:30:00Z", Conversions.UnFormatValue(dateTime, "2403071230+0500"));
        }
    }
}
