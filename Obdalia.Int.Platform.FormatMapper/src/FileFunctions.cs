/*
 * Checks whether a calculation string is one of four file or transaction aggregate functions
 * applied to a bracketed row/column reference, such as @FILESUM([R:1.2 Amount]). IsValidFileCalc
 * first has IsFileFunction find the first '(' and match the text before it against the
 * function-name set. It then hands the position just after that paren to IsValidFormulaFormat, a
 * single-pass character scanner. Functions exposes the same names keyed by ParameterFunctionTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdalia.Int.Platform.FormatMapper
{
    public static class FileFunctions
    {

        private const string FUNC_FILE_SUM = "@FILESUM";
        private const string FUNC_FILE_COUNT = "@FILECOUNT";
        private const string FUNC_TXN_SUM = "@TXNSUM";
        private const string FUNC_TXN_COUNT = "@TXNCOUNT";

        private const char ROW_OPEN_BRACKET = '[';
        private const char ROW_CLOSED_BRACKET = ']';
        private const char FUNC_CLOSED_PAREN = ')';
        private const char ROW_CHAR = 'R';
        private const char ROW_COLON = ':';
        private const char ROW_COL_SEPARATOR = '.';
        private const char ROW_COL_NUM_AND_NAME_SEP = ' ';

        private static HashSet<string> _funcNames = new HashSet<string>
        {
            FUNC_FILE_SUM,
            FUNC_FILE_COUNT,
            FUNC_TXN_SUM,
            FUNC_TXN_COUNT,
        };

        public static Dictionary<ParameterFunctionTypes, string> Functions { get; } = new Dictionary<ParameterFunctionTypes, string>
        {
            { ParameterFunctionTypes.FileSum, FUNC_FILE_SUM },
            { ParameterFunctionTypes.FileCount, FUNC_FILE_COUNT },
            { ParameterFunctionTypes.TxnSum, FUNC_TXN_SUM },
            { ParameterFunctionTypes.TxnCount, FUNC_TXN_COUNT },
        };

        private static bool IsFileFunction(string sCalcStr, out int iOpenParenIndex)
        {
            bool bIsFile = false;
            iOpenParenIndex = sCalcStr.IndexOf("(");

            // We found an open paren, get the string from the begining to the paren and see if its a function
            if (iOpenParenIndex > -1)
            {
                string sFunctionName = sCalcStr.Substring(0, iOpenParenIndex);
                bIsFile = _funcNames.Contains(sFunctionName);
            }

            return bIsFile;
        }

        private static bool IsValidFormulaFormat(string sCalcStr, int iStartIndex)
        {
            bool bIsValid = true;
            bool bEndFound = false;
            bool bNameEndFound = false;
            bool bRowNum = false;
            bool bRowColSeparatorFound = false;
            bool bRowColNum = false;

            for (int i = iStartIndex; bIsValid && i < sCalcStr.Length; i++)
            {
                char current = sCalcStr[i];

                // The first three positions must be these exact literal characters.
                if (i < iStartIndex + 3)
                {
                    if (i == iStartIndex)
                    {
                        if (current != ROW_OPEN_BRACKET)
                            bIsValid = false;
                    }
                    else if (i == iStartIndex + 1)
                    {
                        if (current != ROW_CHAR)
                            bIsValid = false;
                    }
                    else if (i == iStartIndex + 2)
                    {
                        if (current != ROW_COLON)
                            bIsValid = false;
                    }
                }
                else if (!bNameEndFound)
                {
                    // A '.' is accepted once and only after at least one row digit, so "[R:.2]"
                    // and "[R:1.2.3]" fail.
                    if (current == ROW_COL_SEPARATOR)
                    {
                        if (!bRowColSeparatorFound && bRowNum)
                            bRowColSeparatorFound = true;
                        else
                            bIsValid = false;
                    }
                    else if (current == ROW_COL_NUM_AND_NAME_SEP || current == ROW_CLOSED_BRACKET)
                    {
                        // A space leaves bEndFound false, so the name text after it is skipped
                        // until a ']'.
                        bEndFound = current == ROW_CLOSED_BRACKET;

                        // Row digits, the dot and column digits must all have been seen before the
                        // reference may end.
                        if (bRowColSeparatorFound && bRowNum && bRowColNum)
                            bNameEndFound = true;
                        else
                            bIsValid = false;
                    }
                    else
                    {
                        // Each character is parsed on its own, so any letter or sign fails. Only
                        // the first digit on each side sets its flag, which lets multi-digit
                        // numbers such as "12" pass.
                        if (!Int32.TryParse(current.ToString(), out int iNumber))
                        {
                            bIsValid = false;
                        }
                        else
                        {
                            if (bRowColSeparatorFound && !bRowColNum)
                                bRowColNum = true;
                            else if (!bRowNum)
                                bRowNum = true;
                        }
                    }
                }
                else if (current == ROW_CLOSED_BRACKET)
                {
                    // Once the reference has ended, name characters are skipped until this closing
                    // bracket.
                    bEndFound = true;
                }
                else if (bEndFound)
                {
                    // After the closing bracket, text such as "])x" or "]) " fails because the ')'
                    // is not last.
                    if (current != FUNC_CLOSED_PAREN || i < sCalcStr.Length - 1)
                        bIsValid = false;
                }
            }

            // A string that runs out before any closing bracket is rejected.
            if (!bEndFound)
                bIsValid = false;

            return bIsValid;
        }

        /// <summary>
        /// Returns false instead of throwing: any exception from the helpers, such as a null
        /// sCalcStr reaching IndexOf, is caught and treated as invalid.
        /// </summary>
        public static bool IsValidFileCalc(string sCalcStr)
        {
            bool bIsValid;

            try
            {
                bIsValid = IsFileFunction(sCalcStr, out int iStartIndex);

                if (bIsValid)
                {
                    // If we are here then we found a file calculation function, now lets make sure the rest of the string is valid
                    bIsValid = IsValidFormulaFormat(sCalcStr, iStartIndex + 1);
                }
            }
            catch
            {
                bIsValid = false;
            }

            return bIsValid;
        }
    }
}
