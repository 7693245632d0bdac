/*
 * Holds one set of payment terms in nine slots numbered by the TERMS_* constants; slot 0 of each
 * array is unused. ColName keeps the source column name for each slot, and Value keeps the text
 * read for it plus the results derived from it. ConvertTerms reads the start date and description
 * from Value and classifies the description by keyword. It then fills the type, days due, due
 * dates, discount percent and day-of-month slots. GetTermNames supplies display names for the same
 * slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdalia.Pub.Map;

namespace Obdalia.Int.Platform.FormatMapper
{
    public class Term
    {
        public const int TERMS_TYPE = 1;
        public const int TERMS_START_DATE = 2;
        public const int TERMS_DISCOUNT_DAYS_DUE = 3;
        public const int TERMS_DISCOUNT_DUE_DATE = 4;
        public const int TERMS_DISCOUNT_PERCENT = 5;
        public const int TERMS_DAYS_DUE = 6;
        public const int TERMS_DUE_DATE = 7;
        public const int TERMS_DAY_OF_MONTH = 8;
        public const int TERMS_DESCRIPTION = 9;

        /// <summary>
        /// Ten entries so the 1-based constants index the arrays directly.
        /// </summary>
        public int[] ParamIndex = new int[10];
        public string[] ColName = new string[10];
        public string[] Value = new string[10];
        /// <summary>
        /// Only slots 1 to 9 are initialised; slot 0 keeps 0 and null.
        /// </summary>
        public Term()
        {
            for (int i = 1; i <= 9; i++)
            {
                ParamIndex[i] = -1;
                ColName[i] = "";
                Value[i] = "";
            }
        }

        /// <summary>
        /// Description and StartDate expose column names, not the term values themselves, which
        /// live in Value.
        /// </summary>
        public string Description
        {
            get
            {

                return ColName[TERMS_DESCRIPTION]; 
            }
            set
            {
                ColName[TERMS_DESCRIPTION] = value;
            }
        }
        public string StartDate
        {
            get
            {
                return ColName[TERMS_START_DATE];
            }
            set
            {
                ColName[TERMS_START_DATE] = value;
            }
        }

        public void ConvertTerms()
        {
            try
            {
                // Derived slots are reset first so no result from an earlier call survives an
                // early return.
                Value[TERMS_TYPE]             = "";
                Value[TERMS_DISCOUNT_DAYS_DUE] = "";
                Value[TERMS_DISCOUNT_DUE_DATE] = "";
                Value[TERMS_DISCOUNT_PERCENT] = "";
                Value[TERMS_DAYS_DUE]         = "";
                Value[TERMS_DUE_DATE]         = "";
                Value[TERMS_DAY_OF_MONTH]     = "";

                // Without a start date nothing is derived and every derived slot stays empty.
                if (Value[TERMS_START_DATE] == "")
                    return;


                string sStr = Value[TERMS_DESCRIPTION].Trim();
                
                //Replace double spaces with one space;
                while(sStr.Contains("  "))
                    sStr = sStr.Replace("  ", " "); 

                // The keyword checks run in this order, and the first match sets only TERMS_TYPE
                // and returns. For example, "NO CHARGE, N/A" is classified as not applicable.
                if (sStr.ToUpper().Contains("N/A") || sStr.ToUpper().Contains("NOT APPL"))
                {
                    Value[TERMS_TYPE] = "Discount Not Applicable";
                    return;
                }

                if (sStr.ToUpper().Contains("NO CHARGE"))
                {
                    Value[TERMS_TYPE] = "No Charge";
                    return;
                }

                if (sStr.ToUpper().Contains("UPON RECEIPT") || sStr.ToUpper().Contains("ON RECEIPT"))
                {
                    Value[TERMS_TYPE] = "Payment Due Upon Receipt";
                    return;
                }

                int iIdx;
                string sStr2;
                bool bStarted;
                bool bDone, bSlashFound;


                // For proximo terms, the text from the first '%' onward is passed to StrToInt to
                // get the day of month, or the whole string if there is no '%'. For example, "2%
                // 10 PROX" passes "% 10 PROX".
                if (sStr.ToUpper().Contains("PROX"))
                {
                    Value[TERMS_TYPE] = "Proximo";
                    iIdx = sStr.IndexOf("%");
                    if (iIdx == -1)
                  	    iIdx = 0;
                    Value[TERMS_DAY_OF_MONTH] = Conversions.StrToInt(sStr.Substring(iIdx)).ToString();
                    return;
                }

                DateTimeOffset? dtStartDate = Conversions.StrToDateTimeOffsetY2K(Value[TERMS_START_DATE]);

                if (dtStartDate != null)
                {
                    // Net terms start at the first uppercase 'N'. From there the scan collects
                    // characters from the first digit up to the next space. In "2% 10 NET 30" it
                    // starts at "NET", skips "NET " and collects "30". That number becomes the
                    // days due and, added to the start date, the due date.
                    iIdx = sStr.IndexOf("N");
                    if (iIdx >= 0)
                    {
                        Value[TERMS_TYPE] = "Basic";
                        bStarted = false;
                        sStr2 = "";
                        while (iIdx < sStr.Length)
                        {
                            if ((sStr[iIdx] >= '0') && (sStr[iIdx] <= '9'))
                                bStarted = true;
                            if (bStarted)
                            {
                                if (sStr[iIdx] == ' ')
                                    break;
                                sStr2 += sStr[iIdx].ToString();
                            }
                            iIdx++;
                        }
                        int iDue = (int)Conversions.StrToFloat(sStr2);
                        Value[TERMS_DAYS_DUE] = iDue.ToString();
                        // The "d" format uses the current culture's short date pattern.
                        Value[TERMS_DUE_DATE] = dtStartDate.Value.AddDays(iDue).Date.ToString("d");
                    }
                }

                // The discount percent is the number just before '%' or, failing that, the text
                // just after it.
                iIdx = sStr.IndexOf("%");
                if (iIdx >= 0)
                {
                    sStr2 = "";
                    // Walks left from the digit before '%'. Before a '/' is seen, a space ends the
                    // number; after one, a single space is allowed, so mixed fractions survive. In
                    // "X 1 1/2% 10" the walk collects "1 1/2" and stops at the space after X.
                    if ((iIdx > 0) && (sStr[iIdx - 1] >= '0') && (sStr[iIdx - 1] <= '9'))
                    {
                        bDone = false;
                        bSlashFound = false;
                        iIdx--;
                        while (iIdx >= 0)
                        {
                            if (!bSlashFound)
                            {
                                if (sStr[iIdx] == '/')
                                    bSlashFound = true;
                                else if (sStr[iIdx] == ' ')
                                    break;
                                sStr2 = sStr[iIdx].ToString() + sStr2;
                            }
                            else
                            {
                                if (sStr[iIdx] == ' ')
                                {
                                    if (bDone)
                                        break;
                                    bDone = true;
                                }
                                sStr2 = sStr[iIdx].ToString() + sStr2;
                            }
                            iIdx--;
                        }
                        // The loop stops one place before the number's first character. Adding the
                        // number's length plus 2 moves iIdx to just after the '%'; in "2% 10 NET
                        // 30" that is -1 + 1 + 2 = 2.
                        iIdx += sStr2.Length + 2;
                    }
                    else
                    {
                        // With no digit before '%', the percent runs from just after '%' to the
                        // next space, or to the first space after a later '/' if there is one. For
                        // example, "%2 10" yields "2" and moves iIdx to 3.
                        int iIdx2 = sStr.IndexOf('/', iIdx);
                        if (iIdx2 != -1)
                            iIdx2 = sStr.IndexOf(' ', iIdx2);
                        else
                            iIdx2 = sStr.IndexOf(' ', iIdx);
                        if (iIdx2 == -1)
                            iIdx2 = sStr.Length;
                        sStr2 = sStr.Substring(iIdx + 1, iIdx2 - iIdx - 1);
                        iIdx = iIdx2 + 1;
                    }
                    Value[TERMS_DISCOUNT_PERCENT] = Conversions.StrWithFractionsToReal(sStr2).ToString();
                    int iDiscountDaysDue;
                    // The rest of the string after the percent, e.g. " 10 NET 30", goes to
                    // StrToInt for the discount days; when the percent ends the string, the days
                    // default to 0.
                    if (iIdx < sStr.Length)
                        iDiscountDaysDue = Conversions.StrToInt(sStr.Substring(iIdx));
                    else
                        iDiscountDaysDue = 0;
                    Value[TERMS_DISCOUNT_DAYS_DUE] = iDiscountDaysDue.ToString();
                    // dtStartDate.Value needs the start date to have parsed; if it did not, the
                    // resulting exception is rethrown below as a FormatMapperException.
                    Value[TERMS_DISCOUNT_DUE_DATE] = dtStartDate.Value.AddDays(iDiscountDaysDue).Date.ToString("d");
                }
            }
            catch (FormatMapperException)
            {
                // Already-wrapped exceptions pass through unchanged, so only other exceptions get
                // the method-name prefix.
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{nameof(ConvertTerms)}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a new dictionary on each call, naming slots 1 to 9; slot 0 has no entry.
        /// </summary>
        public Dictionary<int?, string> GetTermNames()
        {
            return new Dictionary<int?, string>
            {
                { TERMS_TYPE, "Type" },
                { TERMS_START_DATE, "Start Date" },
                { TERMS_DISCOUNT_DAYS_DUE, "Discount Days Due" },
                { TERMS_DISCOUNT_DUE_DATE, "Discount Due Date" },
                { TERMS_DISCOUNT_PERCENT, "Discount Percent" },
                { TERMS_DAYS_DUE, "Days Due" },
                { TERMS_DUE_DATE, "Due Date" },
                { TERMS_DAY_OF_MONTH, "Day of Month" },
                { TERMS_DESCRIPTION, "Description" },
            };
        }

    }
}
