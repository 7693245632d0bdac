/*
 * Turns a formula string into a tree of entries in the shared Params collection and returns the
 * index of the tree's root. ConvertFunctionsToParams first cuts out each @NAME(...) call and each
 * bare parenthesised group. CreateFunctionParam builds each one as a Function entry, converting
 * its comma-separated arguments recursively, and a [P: n] reference is left in its place. The
 * remaining text is split either as string concatenation or as arithmetic into constants, data
 * references and operators, and LinkParameters links operators to operands by precedence. Data
 * references such as [T:name] or [A:name.field] are resolved through the lookup tables, or through
 * the OnFind events when handlers are attached.
 */
using System;
using System.Collections.Generic;
using Obdalia.Pub.Map;
using System.Linq;

namespace Obdalia.Int.Platform.FormatMapper
{
    public class ParameterParser
    {
        /// <summary>
        /// Lookup tables used while parsing: _Addresses for A: names, _FieldConversions for F:
        /// titles, _Functions for the function names CreateFunctionParam accepts,
        /// _SpecialParameters for I: names and _Terms for D: names.
        /// </summary>
        private Addresses _Addresses;
        private Params _Params;
        private FieldConversions _FieldConversions;
        private Functions _Functions;
        private SpecialParameters _SpecialParameters;
        private Term _Terms;

        /// <summary>
        /// Each flag lets one prefix in ParseDataParam keep a negative index instead of throwing:
        /// addresses for A:, field conversions for F:, special parameters for I:.
        /// </summary>
        private bool _bIgnoreAddressErrors;
        private bool _bIgnoreFieldConversionErrors;
        private bool _bIgnoreSpecialParameterErrors;

        #region Public Properties
        //Public Properties
        public Params Params
        {
            // Every entry the parser creates is placed in this collection, and all returned
            // indexes point into it; assigning another collection redirects later conversions,
            // while indexes returned earlier still refer to the previous one.
            get
            {
                return _Params;
            }
            set
            {
                _Params = value;
            }
        }
        public bool IgnoreAddressErrors
        {
            get
            {
                return _bIgnoreAddressErrors;
            }
            set
            {
                _bIgnoreAddressErrors = value;
            }
        }
        public bool IgnoreFieldConversionErrors
        {
            get
            {
                return _bIgnoreFieldConversionErrors;
            }
            set
            {
                _bIgnoreFieldConversionErrors = value;
            }
        }
        public bool IgnoreSpecialParameterErrors
        {
            get
            {
                return _bIgnoreSpecialParameterErrors;
            }
            set
            {
                _bIgnoreSpecialParameterErrors = value;
            }
        }
        #endregion

        /// <summary>
        /// Creates its own fresh collections; Version is only handed to the Functions table, whose
        /// FunctionNames decide which function names CreateFunctionParam accepts.
        /// </summary>
        public ParameterParser(BspVersion Version) //Constructor
        {
            _Addresses = new Addresses();
            _FieldConversions = new FieldConversions();
            _Functions = new Functions(Version);
            _Params = new Params();
            _SpecialParameters = new SpecialParameters();
            _Terms = new Term();
        }
        /// <summary>
        /// Keeps the given Params, Addresses and FieldConversions, so new entries go into that
        /// Params and A: and F: names are looked up in those tables; Functions, SpecialParameters
        /// and Term are still created here.
        /// </summary>
        public ParameterParser(BspVersion Version, Params Params, Addresses Addresses, FieldConversions FieldConversions)
        {
            _Addresses = Addresses;
            _FieldConversions = FieldConversions;
            _Params = Params;
            _Functions = new Functions(Version);
            _SpecialParameters = new SpecialParameters();
            _Terms = new Term();
        }


        #region OnFindAddress, OnFindFieldConversion, OnFindLinkBackToken, OnFindToken
        /// <summary>
        /// Handlers get a FormatMapperEventArgs whose Request holds the name ("token.field" for
        /// tokens and links when a field is given) and must set Success and a numeric Response;
        /// OnFindAddress and OnFindFieldConversion are asked only after the local table lookup
        /// fails, while OnFindToken and OnFindLinkBackToken, when attached, are used instead of
        /// reading the token as a number.
        /// </summary>
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnFindAddress;
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnFindFieldConversion;
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnFindLinkBackToken;
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnFindToken;
        #endregion


        #region Public Functions
        //Public Functions

        //This function translates the equation passed in and converts it
        //to the Params, Addresses, Field Conversions that were passed
        //into the class constructor.
        public int ConvertCalculationToParams(string sEquation)
        {
            //Quick exit
            if (string.IsNullOrEmpty(sEquation))
            {
                // Null or empty input creates no entries and returns -1, the value used throughout
                // for an absent parameter.
                return -1;
            }

            // Top-level text is parsed in string mode, so text outside functions becomes literal
            // constants joined by '+'; arithmetic is parsed only where CreateFunctionParam
            // switches the argument mode to numeric.
            int iParamIndex = ConvertFunctionsToParams(sEquation, ParameterCalculationTypes.String);
            if (iParamIndex != -1)
            {
                // The raw text is kept on the root entry only; the entries of nested calls do not
                // get it.
                Params[iParamIndex].UnparsedEquation = sEquation;
            }

            return iParamIndex;
        }
        #endregion

        #region Private Functions
        //Private Functions

        //This function stays away from the calculations contained in the delims, 
        //and looks for function keywords.  Whenever one is found, it calls 
        //CreateFunctionParam to create the structure in Params.
        private int ConvertFunctionsToParams(string sEquation, ParameterCalculationTypes iCalcType )
        {
            // iState 0 copies text to sEquationOut, 1 is inside a function name after '@', 2 is
            // inside the argument list; in state 2, i counts open parentheses, iFuncStart marks
            // the '@' and iFuncEnd the first character after '('.
            int iLength, i, j, iMyParamIdx, iState, iFuncStart, iFuncEnd;
            string sEquationOut = "";
            string sFuncName = "";
            string sFuncStr = "";

            iLength = sEquation.Length;
            i = 0;
            j = 0;
            iState = 0;
            iFuncStart = 1;
            iFuncEnd = 1;
            while (j < iLength)
            {
                // At top level a backquote drops itself and copies the next character unchanged,
                // so an escaped '@' or '(' does not start a function; a backquote in the last
                // position is copied as is by the final branch.
                if (sEquation[j] == '`' && j < iLength - 1 && iState == 0)
                {
                    j++;
                    sEquationOut += sEquation[j].ToString();
                }
                else if (sEquation[j] == '@' && iState == 0)
                {
                    iState = 1;
                    iFuncStart = j;
                }
                else if (sEquation[j] == '(' && iState == 0)
                {
                    // A bare '(' is given the function name @NUM, so "(1+2)" becomes a @NUM call
                    // whose body is "1+2".
                    sFuncName = "@NUM";
                    iState = 2;
                    i = 1;
                    iFuncEnd = j + 1;
                }
                else if (iState == 1)
                {
                    // Characters between '@' and '(' are not copied, and the name keeps its '@':
                    // "@IF(" gives "@IF"; an '@' never followed by '(' stays in state 1 and ends
                    // in the unclosed-function error.
                    if (sEquation[j] == '(')
                    {
                        sFuncName = sEquation.Substring(iFuncStart, j - iFuncStart);
                        iState = 2;
                        i = 1;
                        iFuncEnd = j + 1;
                    }
                }
                else if (iState == 2)
                {
                    // Nested parentheses are counted so only the matching ')' ends the call: for
                    // "@A(x,(y))" i goes 1, 2, 1, 0 and the body is "x,(y)".
                    if (sEquation[j] == '(')
                    {
                        i++;
                    }
                    else if (sEquation[j] == ')')
                    {
                        i--;
                    }

                    if (i == 0)
                    {
                        iState = 0;
                        sFuncStr = sEquation.Substring(iFuncEnd, j - iFuncEnd);
                        // The body is built before the text around it, so inner entries get lower
                        // indexes, and the call is replaced by a P reference that ParseDataParam
                        // later turns back into this existing index.
                        iMyParamIdx = CreateFunctionParam(sFuncName, sFuncStr, iCalcType);
                        sEquationOut += "[P: " + iMyParamIdx.ToString() + "]";
                    }
                }
                else
                {
                    sEquationOut += sEquation[j].ToString();
                }

                j++;
            }

            // Reaching the end in state 1 or 2 means an '@' never followed by '(' or a '(' without
            // its matching ')'.
            if ((iState == 1) || (iState == 2))
            {
                throw new FormatMapperException(string.Format("Function not closed: \"{0}\"", sEquation), true);
            }
            // The rewritten text now holds no function calls and is split in the mode the caller
            // asked for.
            if (iCalcType == ParameterCalculationTypes.Numeric)
            {
                return ConvertNumCalcToParams(sEquationOut);
            }
            else
            {
                return ConvertStrCalcToParams(sEquationOut);
            }
        }

        /// <summary>
        /// Builds a LogicOperation entry from comparison text: the operator is the first unescaped
        /// run of one or two of '=', '&lt;' and '&gt;', and both sides are converted in numeric
        /// mode.
        /// </summary>
        private int ConvertConditionParam(string sCondStr)
        {
            int iLength, iCursor;
            int iStartIndx = -1;
            bool bFinished;
            string sLeft, sRight, sOp;

            iLength = sCondStr.Length;

            iCursor = 0;
            bFinished = false;
            // The scan steps over a backquote together with the character after it; if no
            // comparison character is found, no entry is created and -1 is returned.
            while (iCursor < iLength && !bFinished)
            {
                if (sCondStr[iCursor] == '`')
                {
                    iCursor += 2;
                }
                else if (sCondStr[iCursor] == '=' || sCondStr[iCursor] == '<' || sCondStr[iCursor] == '>')
                {
                    bFinished = true;
                }
                else
                {
                    iCursor++;
                }
            }

            // The left side is taken from the second character up to the operator, so the first
            // character of sCondStr is never part of it: "xA>=B" gives left "A", operator ">=" and
            // right "B".
            if (bFinished)
            {
                //left side
                sLeft = sCondStr.Substring(1, iCursor - 1);

                //operator
                sOp = sCondStr[iCursor].ToString();
                // A second comparison character right after the first forms a two-character
                // operator such as "<=" or ">="; the right side is all text after the operator.
                iCursor++;
                if (sCondStr[iCursor] == '=' || sCondStr[iCursor] == '<' || sCondStr[iCursor] == '>')
                {
                    sOp += sCondStr[iCursor].ToString();
                    iCursor++;
                }

                //right side
                sRight = sCondStr.Substring(iCursor);
                //done

                iStartIndx = this.Params.NewParamByIndex();
                // ParamIndex1 and ParamIndex2 are filled below with the root indexes of the left
                // and right sides.
                this.Params[iStartIndx].ParamType = ParameterTypes.LogicOperation;

                if (sOp == "=")
                {
                    this.Params[iStartIndx].LogicType = ParameterLogicTypes.Equal;
                }
                else if (sOp == "!=")
                {
                    this.Params[iStartIndx].LogicType = ParameterLogicTypes.NotEqual;
                }
                else if (sOp == "<")
                {
                    this.Params[iStartIndx].LogicType = ParameterLogicTypes.LessThan;
                }
                else if (sOp == ">")
                {
                    this.Params[iStartIndx].LogicType = ParameterLogicTypes.GreaterThan;
                }
                else if (sOp == "<=")
                {
                    this.Params[iStartIndx].LogicType = ParameterLogicTypes.LessThanOrEqual;
                }
                else if (sOp == ">=")
                {
                    this.Params[iStartIndx].LogicType = ParameterLogicTypes.GreaterThanOrEqual;
                }
                else
                {
                    throw new FormatMapperException(string.Format("{0}: {1}", "ConvertConditionParam", "Invalid logical operator: \"{0}\" in comparision {1}({2})"), true);
                }

                // Both sides are parsed as arithmetic, whatever mode the caller is in.
                this.Params[iStartIndx].ParamIndex1 = ConvertFunctionsToParams(sLeft, ParameterCalculationTypes.Numeric);
                this.Params[iStartIndx].ParamIndex2 = ConvertFunctionsToParams(sRight, ParameterCalculationTypes.Numeric);
            }

            return iStartIndx; //conditional found?
        }

        /// <summary>
        /// Builds one Function entry for a call found by ConvertFunctionsToParams and returns its
        /// index; the entry is created before its arguments, so it gets a lower index than any of
        /// them.
        /// </summary>
        private int CreateFunctionParam(string sFuncName, string sFuncStr, ParameterCalculationTypes iCalcType)
        {
            int iMyParamIdx, i;
            string sParam;

            //init calc type and function types
            ParameterFunctionTypes FuncType = ParameterFunctionTypes.Undefined;
            
            //variable setup
            iMyParamIdx = this.Params.NewParamByIndex(); //getting handle for index
            this.Params[iMyParamIdx].Clear();
            this.Params[iMyParamIdx].ParamType = ParameterTypes.Function;

            // Names are upper-cased before being matched in the Functions table, so "@if" and
            // "@IF" match the same entry; a name with no entry yields -1 and is rejected.
            FuncType = (ParameterFunctionTypes)GetConstantFromString(_Functions.FunctionNames, sFuncName.ToUpper());
            if ((int)FuncType >= 0)
            {
                this.Params[iMyParamIdx].FunctionType = FuncType;
            }
            else
            {
                throw new FormatMapperException(string.Format("Unknown function: \"{0}\"", sFuncName), true);
            }

            //find any of the string functions and switch to  
            if (FuncType == ParameterFunctionTypes.Num)
            {
                // The argument mode is inherited from the caller unless the function sets it: Num
                // parses its arguments as arithmetic, and String, Instr, StrEqual and their
                // case-sensitive forms parse them as text.
                iCalcType = ParameterCalculationTypes.Numeric;
            }
            else
                if (FuncType == ParameterFunctionTypes.String ||
                    FuncType == ParameterFunctionTypes.Instr ||
                    FuncType == ParameterFunctionTypes.StrEqual ||
                    FuncType == ParameterFunctionTypes.InstrCS ||
                    FuncType == ParameterFunctionTypes.StrEqualCS)
            {
                iCalcType = ParameterCalculationTypes.String;
            }

            if (FuncType == ParameterFunctionTypes.IsChildToken)
            {
                // For this function only, all spaces are removed from the argument text before it
                // is split.
                sFuncStr = sFuncStr.Replace(" ", "");
            }

            //Calculate parameters
            i = 0;
            // Each top-level comma-separated argument is converted recursively and its root index
            // appended; an empty argument converts to no entries and so appends -1, and an empty
            // argument list appends nothing.
            while (i < sFuncStr.Length)
            {
                sParam = GetFuncParam(sFuncStr, ref i);
                this.Params[iMyParamIdx].Add(ConvertFunctionsToParams(sParam, iCalcType ));
            }

            if (FuncType == ParameterFunctionTypes.IfThenElse)
            {
                // The entry at ParamIndex2 must be a Constant holding one of the six comparison
                // operators; in string mode, text such as "=" becomes exactly such a single
                // Constant, and a missing operator shows up as a negative index.
                if (this.Params[iMyParamIdx].ParamIndex2 < 0)
                {
                    throw new FormatMapperException(
                        string.Format("Invalid logical operator: \"{0}\" in comparision {1}({2})",
                        "", sFuncName, sFuncStr), true);
                }

                if ((this.Params[this.Params[iMyParamIdx].ParamIndex2].ParamType != ParameterTypes.Constant ||
                        (this.Params[this.Params[iMyParamIdx].ParamIndex2].StrValue != "=" &&
                        this.Params[this.Params[iMyParamIdx].ParamIndex2].StrValue != "<>" &&
                        this.Params[this.Params[iMyParamIdx].ParamIndex2].StrValue != "<=" &&
                        this.Params[this.Params[iMyParamIdx].ParamIndex2].StrValue != ">=" &&
                        this.Params[this.Params[iMyParamIdx].ParamIndex2].StrValue != "<" &&
                        this.Params[this.Params[iMyParamIdx].ParamIndex2].StrValue != ">")))
                {
                    throw new FormatMapperException(
                        string.Format("Invalid logical operator: \"{0}\" in comparision {1}({2})",
                        this.Params[this.Params[iMyParamIdx].ParamIndex2].StrValue, sFuncName, sFuncStr), true);
                }
            }

            if (FuncType == ParameterFunctionTypes.IfOrThenElse || FuncType == ParameterFunctionTypes.IfAndThenElse)
            {
                // The arguments must form triples of left, operator and right followed by two more
                // arguments; for 8 arguments (8-2)%3 is 0 and the loop checks the operators at
                // ParamIndex[1] and ParamIndex[4], while 7 arguments are rejected.
                if (((this.Params[iMyParamIdx].Count - 2) % 3) != 0)
                {
                    throw new FormatMapperException(
                        string.Format("Invalid condition, incorrect number of parameters in comparison: \"{0}({1})\"",
                        sFuncName, sFuncStr), true);
                }
                for (int idx = 0; idx < this.Params[iMyParamIdx].Count - 2; idx += 3)
                {
                    if (this.Params[iMyParamIdx].ParamIndex[idx + 1] < 0)
                    {
                        throw new FormatMapperException(
                            string.Format("Invalid logical operator: \"{0}\" in comparision {1}({2})",
                            "", sFuncName, sFuncStr), true);
                    }

                    if ((this.Params[this.Params[iMyParamIdx].ParamIndex[idx + 1]].ParamType != ParameterTypes.Constant ||
                            (this.Params[this.Params[iMyParamIdx].ParamIndex[idx + 1]].StrValue != "=" &&
                            this.Params[this.Params[iMyParamIdx].ParamIndex[idx + 1]].StrValue != "<>" &&
                            this.Params[this.Params[iMyParamIdx].ParamIndex[idx + 1]].StrValue != "<=" &&
                            this.Params[this.Params[iMyParamIdx].ParamIndex[idx + 1]].StrValue != ">=" &&
                            this.Params[this.Params[iMyParamIdx].ParamIndex[idx + 1]].StrValue != "<" &&
                            this.Params[this.Params[iMyParamIdx].ParamIndex[idx + 1]].StrValue != ">")))
                    {
                        throw new FormatMapperException(
                            string.Format("Invalid logical operator: \"{0}\" in comparision {1}({2})",
                            this.Params[this.Params[iMyParamIdx].ParamIndex[idx + 1]].StrValue, sFuncName, sFuncStr), true);
                    }
                }
            }

            return iMyParamIdx;
        }

        /// <summary>
        /// Returns the argument that starts at iCurrentStrPos and runs up to the next comma at
        /// parenthesis depth 0, then moves iCurrentStrPos past that comma; for "a,(b,c),d"
        /// successive calls return "a", "(b,c)" and "d" and leave the position at 2, 8 and 10.
        /// </summary>
        private string GetFuncParam(string sFuncStr, ref int iCurrentStrPos)
        {
            int iLength, iStart, iParenCount;
            bool bComma;
            string param = "";

            iLength = sFuncStr.Length;
            iStart = iCurrentStrPos;
            iParenCount = 0;

            bComma = false;
            while (iCurrentStrPos < iLength && !bComma)
            {
                // A backquote skips itself and the next character, so an escaped comma or
                // parenthesis neither splits the argument nor changes the depth.
                if (sFuncStr[iCurrentStrPos] == '`')
                {
                    iCurrentStrPos += 2;
                }
                else if (sFuncStr[iCurrentStrPos] == ',' && iParenCount == 0)
                {
                    bComma = true;
                }
                else
                {
                    if (sFuncStr[iCurrentStrPos] == '(')
                    {
                        iParenCount++;
                    }
                    else if (sFuncStr[iCurrentStrPos] == ')')
                    {
                        iParenCount--;
                    }

                    iCurrentStrPos++;
                }
            }
            // This compares iCurrentStrPos with the length; it can only be larger when a backquote
            // was the last character, and then the rest of the text is taken.
            if ((iStart + (iCurrentStrPos - iStart)) > sFuncStr.Length)
            {
                param = sFuncStr.Substring(iStart);
            }
            else
            {
                param = sFuncStr.Substring(iStart, iCurrentStrPos - iStart);
            }
            // Steps over the comma; at the end of the text this moves the position past the
            // length, which ends the caller's loop.
            iCurrentStrPos += 1;

            return param;
        }


        /// <summary>
        /// Reduces parenthesised groups to [P:n] references and then parses what remains with
        /// ConvertSingleEquationToParams. Text from ConvertFunctionsToParams has had every
        /// unescaped '(' turned into a function reference, so for it iMaxDepth is 0 and only the
        /// final call does work.
        /// </summary>
        private int ConvertNumCalcToParams(string sEquation)
        {
            int iLength = sEquation.Length;

            // The depth rises on '(' and falls on ')', and iMaxDepth keeps the highest value, e.g.
            // 2 for "(a(b))".
            int iMaxDepth = 0;
            int iDepth = 0;
            for (int i = 0; i < iLength; i++)
            {
                if (sEquation[i] == '(')
                {
                    iDepth++;
                }
                else if (sEquation[i] == ')')
                {
                    iDepth--;
                }

                if (iDepth > iMaxDepth)
                {
                    iMaxDepth = iDepth;
                }
            }

            int iTrail = iLength - 1;
            // Each pass scans right to left: once a ')' brings the counter to the current depth,
            // the next '(' to its left closes the group, whose inside is converted and which is
            // replaced, parentheses included, by a reference.
            for (int iCurrDepth = iMaxDepth; iCurrDepth >= 0; iCurrDepth--)
            {
                bool rDepthIs = true;
                for (int i = iLength - 1; i >= 0; i--)
                {
                    if (rDepthIs)
                    {
                        if (sEquation[i] == ')')
                        {
                            iDepth++;
                            if (iDepth == iCurrDepth)
                            {
                                rDepthIs = false;
                                iTrail = i;
                            }
                        }
                        else if (sEquation[i] == '(')
                        {
                            iDepth--;
                        }
                    }
                    else
                    {
                        if (sEquation[i] == '(')
                        {
                            rDepthIs = true;
                            int iNextInd = ConvertSingleEquationToParams(sEquation.Substring(i + 1, iTrail - i - 1));
                            string sRepl = "[P:" + iNextInd.ToString() + "]";
                            // Only text from i onward changes, so the characters still to be
                            // scanned, all left of i, keep their positions.
                            sEquation = sEquation.Remove(i, iTrail - i + 1);
                            sEquation = sEquation.Insert(i, sRepl);
                        }
                    }
                }
            }

            return ConvertSingleEquationToParams(sEquation);
        }

        /// <summary>
        /// Splits flat arithmetic text into numbers, [..] data references and + - * / operators,
        /// creating one entry per token in order, and hands the list to LinkParameters for
        /// precedence; the root index is returned, or -1 for empty text.
        /// </summary>
        private int ConvertSingleEquationToParams(string sEquation)
        {
            List<int> ParamIndexArr = new List<int>();
            int iLength, i, j, iState, iNewState;
            int iParamTotal = 0;
            iLength = sEquation.Length;
            i = 0;
            iState = 0;
            iNewState = 0;

            char x = ' ';

            // The loop runs one step past the end, so the end class 1 at j == iLength emits a
            // trailing number or reports an unfinished operator or bracket.
            for (j = 0; j < iLength + 1; j++)
            {
                //state calculation for this char
                if (j == iLength)
                {
                    iNewState = 1;
                }
                else
                {
                    x = sEquation[j];

                    // Character classes: 5 for an operator, 2 for '[', 3 for ']', 4 for a digit or
                    // '.', 6 for anything else, spaces included, so "1 + 2" fails with the
                    // number-not-followed-by-operator error.
                    if ((x == '*') || (x == '+') || (x == '-') || (x == '/'))
                    {
                        iNewState = 5;
                    }
                    else if (x == '[')
                    {
                        iNewState = 2;
                    }
                    else if (x == ']')
                    {
                        iNewState = 3;
                    }
                    else if (("0123456789.").IndexOf(x) != -1 )
                    {
                        iNewState = 4;
                    }
                    else
                    {
                        iNewState = 6;
                    }
                }

                // Work is done only when the class changes, so a run of digits forms one number
                // and a run of operator characters forms one operator token; "2*-3" thus yields
                // the operator "*-", which CreateMathParam rejects.
                if (iNewState != iState)
                {
                    if (iState == 0)
                    {
                        iState = iNewState;
                        // A leading '+' or '-' gets a constant 0 placed before it, so "-5" becomes
                        // 0 - 5; a leading '*' or '/' throws.
                        if (iNewState == 5)
                        {
                            if ((x == '-') || (x == '+'))
                            {
                                iParamTotal++;
                                ParamIndexArr.Add(0);
                                ParamIndexArr[iParamTotal - 1] = CreateNumParam("0");
                                iState = iNewState;
                                i = j;
                            }
                            else
                            {
                                throw new FormatMapperException(string.Format("Equation starts with math symbol: \"{0}\"", sEquation), true);
                            }
                        }
                    }
                    else if (iState == 2)
                    {
                        // Inside a bracket, every class change other than ']' or the end is
                        // ignored, so the reference text may hold letters, digits and ':'; i marks
                        // the '[' and the reference passed on includes both brackets.
                        if (iNewState == 3)
                        {
                            iParamTotal++;
                            ParamIndexArr.Add(0);
                            ParamIndexArr[iParamTotal - 1] = ParseDataParam(sEquation.Substring(i, j - i + 1));
                            iState = iNewState;
                            i = j + 1;
                        }
                        else if (iNewState == 1)
                        {
                            throw new FormatMapperException(string.Format("End of equation encountered: \"{0}\"", sEquation), true);
                        }
                    }
                    else if (iState == 3)
                    {
                        // After ']' the next class is simply taken over; i already points at the
                        // character after the bracket, which starts the next token.
                        iState = iNewState;
                    }
                    else if (iState == 4)
                    {
                        // A number must be followed by an operator or the end; its text from i is
                        // converted as it stands, e.g. "12.5" in "12.5*2".
                        if (iNewState == 5 || iNewState == 1)
                        {
                            iParamTotal++;
                            ParamIndexArr.Add(0);
                            ParamIndexArr[iParamTotal - 1] = CreateNumParam(sEquation.Substring(i, j - i));
                            iState = iNewState;
                            i = j;
                        }
                        else
                        {
                            throw new FormatMapperException(string.Format("Number not followed by math operator: \"{0}\"", sEquation.Substring(i, j - i + 1)), true);
                        }
                    }
                    else if (iState == 5)
                    {
                        // An operator token is emitted only when a number or a '[' follows it.
                        if (iNewState == 4 || iNewState == 2)
                        {
                            iParamTotal++;
                            ParamIndexArr.Add(0);
                            ParamIndexArr[iParamTotal - 1] = CreateMathParam(sEquation.Substring(i, j - i));
                            iState = iNewState;
                            i = j;
                        }
                        else if (iNewState == 1)
                        {
                            throw new FormatMapperException(string.Format("End of equation encountered: \"{0}\"", sEquation), true);
                        }
                        else
                        {
                            if ((x == '-') || (x == '+'))
                            {
                                iParamTotal++;
                                ParamIndexArr.Add(0);
                                ParamIndexArr[iParamTotal - 1] = CreateNumParam("0");
                                iState = iNewState;
                                i = j;
                            }
                            else
                            {
                                throw new FormatMapperException(string.Format("Math operator not followed by number or function: \"{0}\"", sEquation.Substring(0, j + 1)), true);
                            }
                        }
                    }
                    else if (iState == 6)
                    {
                        // Leaving a run of unknown characters always throws; the message shows
                        // that run, starting at i.
                        throw new FormatMapperException(string.Format("Unknown character found in numeric equation: \"{0}\"", sEquation.Substring(i, Math.Min(j + 1, iLength) - i)), true);
                    }
                }
            }

            try
            {
                // Any linking failure is reported with the whole equation text in place of
                // LinkParameters' own message.
                return (LinkParameters(ParamIndexArr, iParamTotal));
            }
            catch (FormatMapperException)
            {
                throw new FormatMapperException(string.Format("Math operator syntax error \"{0}\"", sEquation), true);
            }
        }

        /// <summary>
        /// Splits text into literal runs and [..] data references and emits them in order with a
        /// '+' entry between neighbours; "Order [T:PO] done" gives "Order ", +, the T reference, +,
        /// " done", which LinkParameters chains left to right.
        /// </summary>
        private int ConvertStrCalcToParams(string sEquation)
        {
            List<int> ParamIndexArr = new List<int>();
            int iParamTotal = 0;
            int iState = 0;
            int iLength, j, iStart;
            iLength = sEquation.Length;
            iStart = 0;

            for (j = 0; j < iLength; j++)
            {
                char x = sEquation[j];

                // Because the backquote is supposed to escape any following characters it needs 
                // to check for the occurrence of a [ or ] following a backquote within a string.
                if (x == '`' && j < iLength - 1)
                {
                    // After a backquote the next character is still tested below: a '[' or ']'
                    // written after a backquote is still handled as a bracket, and only a doubled
                    // backquote is passed over as one pair.
                    j++;
                    x = sEquation[j];
                }

                if (x == '[')
                {
                    if (iState == 1)
                    {
                        throw new FormatMapperException(string.Format("Second open bracket found before closing bracket: \"{0}\"", sEquation.Substring(iStart, j - iStart)), true);
                    }

                    // The literal before a bracket is emitted only when it is not empty, so two
                    // adjacent references get no empty constant between them.
                    string sOtherStr = sEquation.Substring(iStart, j - iStart);
                    if (sOtherStr != "")
                    {
                        iParamTotal += 2;
                        ParamIndexArr.Add(0);
                        ParamIndexArr.Add(0);
                        ParamIndexArr[iParamTotal - 2] = CreateStrParam(sOtherStr);
                        iStart = j;
                        ParamIndexArr[iParamTotal - 1] = CreateMathParam("+");
                    }
                    iState = 1;
                }
                else if (x == ']')
                {
                    if (iState != 1)
                    {
                        throw new FormatMapperException(string.Format("Close bracket without corresponding open bracket: \"{0}\"", sEquation.Substring(iStart, j - iStart + 1)), true);
                    }
                    iState = 0;
                    iParamTotal += 1;
                    ParamIndexArr.Add(0);
                    ParamIndexArr[iParamTotal - 1] = ParseDataParam(sEquation.Substring(iStart, j - iStart + 1));
                    iStart = j + 1;
                    // A '+' follows a reference only if more characters follow; when the next
                    // character is another '[', the branch above adds no literal, which leaves
                    // reference + reference.
                    if (j < (iLength - 1))
                    {
                        iParamTotal += 1;
                        ParamIndexArr.Add(0);
                        ParamIndexArr[iParamTotal - 1] = CreateMathParam("+");
                    }
                }
            }

            // An unclosed bracket throws; otherwise any text after the last ']' becomes a final
            // literal, and text without brackets becomes one constant.
            if (iState == 1)
            {
                throw new FormatMapperException(string.Format("Open bracket never closed: \"{0}\"", sEquation.Substring(iStart, iLength - iStart)), true);
            }
            else if (iStart < iLength)
            {
                iParamTotal += 1;
                ParamIndexArr.Add(0);
                ParamIndexArr[iParamTotal - 1] = CreateStrParam(sEquation.Substring(iStart, iLength - iStart));
            }

            try
            {
                return (LinkParameters(ParamIndexArr, iParamTotal));
            }
            catch (FormatMapperException)
            {
                throw new FormatMapperException(string.Format("Math operator syntax error \"{0}\"", sEquation), true);
            }
        }


        //sCalcStr will be in the form [prefix:token[.fieldname]] (Do not forget to handle the '.')
        private int ParseDataParam(string sCalcStr)
        {
            int iStartIndx;
            int iPos = 1;
            string sToken, sField;
            // The prefix is the text between the first character and the first ':'; the token runs
            // to the first '.', or to the first ']' when there is none, and the field runs from
            // that '.' to the ']'. "[R:2.5]" gives prefix "R", token "2" and field "5".
            int iPos2 = sCalcStr.IndexOf(":");
            // No ':' (IndexOf gives -1), or a ':' as the first character, leaves no room for a
            // prefix.
            if (iPos2 < iPos)
            {
                throw new FormatMapperException(string.Format("Invalid parameter prefix \"{0}\".  Prefix must be A:, C:, D:, F:, I:, L:, R: or T:", sCalcStr), true);
            }

            //Character before the ':' symbol.
            string sc = sCalcStr.Substring(iPos, iPos2 - iPos);

            iPos = iPos2 + 1;

            iPos2 = sCalcStr.IndexOf(".");
            if (iPos2 == -1)
            {
                iPos2 = sCalcStr.IndexOf("]");
                sToken = sCalcStr.Substring(iPos, iPos2 - iPos);
                sField = "";
            }
            else
            {
                sToken = sCalcStr.Substring(iPos, iPos2 - iPos);
                iPos = iPos2 + 1;
                iPos2 = sCalcStr.IndexOf("]");
                sField = sCalcStr.Substring(iPos, iPos2 - iPos);
            }
            // P references are written by ConvertFunctionsToParams and ConvertNumCalcToParams and
            // name an entry that already exists, so its index is returned and no new entry is
            // made.
            if (sc == "P")
            {
                iStartIndx = Obdalia.Pub.Map.Conversions.StrToInt(sToken);
            }
            else
            {
                // Every other prefix creates a new Data entry: DataType records the prefix, and
                // ParamIndex1 holds the resolved value (for R: and A: ParamIndex2 holds a second
                // one).
                iStartIndx = this.Params.NewParamByIndex();
                this.Params[iStartIndx].ParamType = ParameterTypes.Data;

                if (sc == "C")
                {
                    this.Params[iStartIndx].DataType = ParameterDataTypes.Column;
                    // Columns are 1-based in the text and stored 0-based: [C:3] stores 2, and
                    // [C:0] throws.
                    this.Params[iStartIndx].ParamIndex1 = Conversions.StrToInt(sToken) - 1;
                    if (this.Params[iStartIndx].ParamIndex1 < 0)
                    {
                        throw new FormatMapperException(string.Format("Invalid column position: \"{0}\"", sCalcStr), true);
                    }
                }
                else if (sc == "R")
                {
                    this.Params[iStartIndx].DataType = ParameterDataTypes.RowPosition;
                    // Row and column are both stored 0-based, so [R:2.5] stores 1 and 4; either
                    // value below 1 throws.
                    this.Params[iStartIndx].ParamIndex1 = Conversions.StrToInt(sToken) - 1;
                    this.Params[iStartIndx].ParamIndex2 = Conversions.StrToInt(sField) - 1;
                    if ((this.Params[iStartIndx].ParamIndex1 < 0) ||
                        (this.Params[iStartIndx].ParamIndex2 < 0))
                    {
                        throw new FormatMapperException(string.Format("Invalid row/column position: \"{0}\"", sCalcStr), true);
                    }
                }
                else if (sc == "T")
                {
                    this.Params[iStartIndx].DataType = ParameterDataTypes.Token;
                    // With a handler attached, the token is not read as a number: an unsuccessful
                    // reply leaves ParamIndex1 as NewParamByIndex set it. Without a handler the
                    // token itself must be the number, and either way a result of 0 or less
                    // throws.
                    if (this.OnFindToken != null)
                    {
                        FormatMapperEventArgs tmpArgs = new FormatMapperEventArgs();
                        if (string.IsNullOrEmpty(sField))
                        {
                            tmpArgs.Request = sToken;
                        }
                        else
                        {
                            tmpArgs.Request = sToken + "." + sField;
                        }
                        this.OnFindToken(this, tmpArgs);
                        if (tmpArgs.Success)
                        {
                            this.Params[iStartIndx].ParamIndex1 = Conversions.StrToInt(tmpArgs.Response);
                        }
                    }
                    else
                    {
                        this.Params[iStartIndx].ParamIndex1 = Conversions.StrToInt(sToken);
                    }

                    if (this.Params[iStartIndx].ParamIndex1 <= 0)
                    {
                        throw new FormatMapperException(string.Format("Invalid token name: \"{0}\"", sCalcStr), true);
                    }
                }
                else if (sc == "I")
                {
                    this.Params[iStartIndx].DataType = ParameterDataTypes.Information;
                    // Special-parameter names must match exactly; with
                    // IgnoreSpecialParameterErrors set, an unknown name stays at -1 instead of
                    // throwing.
                    this.Params[iStartIndx].ParamIndex1 = GetConstantFromString(_SpecialParameters.AllSpecialParamaterNames, sToken);
                    if (this.Params[iStartIndx].ParamIndex1 < 0 && !this._bIgnoreSpecialParameterErrors)
                    {
                        throw new FormatMapperException(string.Format("Invalid account information: \"{0}\"", sCalcStr), true);
                    }
                }
                else if (sc == "A")
                {
                    this.Params[iStartIndx].DataType = ParameterDataTypes.Address;
                    // An address is resolved first in the Addresses table, then through
                    // OnFindAddress, then by four fixed names mapped to indexes 0 to 3; the field
                    // must match one of the Addresses value names.
                    this.Params[iStartIndx].ParamIndex1 = _Addresses.FindAddressByName(sToken);
                    if (this.Params[iStartIndx].ParamIndex1 < 0 && this.OnFindAddress != null)
                    {
                        FormatMapperEventArgs tmpArgs = new FormatMapperEventArgs();
                        tmpArgs.Request = sToken;
                        this.OnFindAddress.Invoke(this, tmpArgs);

                        if (tmpArgs.Success)
                        {
                            this.Params[iStartIndx].ParamIndex1 = Conversions.StrToInt(tmpArgs.Response);
                        }
                    }

                    if (this.Params[iStartIndx].ParamIndex1 < 0)
                    {
                        //If no such name was found, fall back to the default address names
                        switch (sToken) {
                            case "Ship To":
                                this.Params[iStartIndx].ParamIndex1 = 0;
                                break;
                            case "Distribution Center":
                                this.Params[iStartIndx].ParamIndex1 = 1;
                                break;
                            case "Store":
                                this.Params[iStartIndx].ParamIndex1 = 2;
                                break;
                            case "Bill To":
                                this.Params[iStartIndx].ParamIndex1 = 3;
                                break;
                        }
                    }

                    // The Only valid value names for Addresses are the ones in the _Addresses class
                    this.Params[iStartIndx].ParamIndex2 = GetConstantFromString(_Addresses.ValueName, sField); 

                    // With IgnoreAddressErrors set, the entry is kept even when the address or
                    // field index is negative.
                    if ((this.Params[iStartIndx].ParamIndex1 < 0)
                        || (this.Params[iStartIndx].ParamIndex2 < 0))
                    {
                        if (!this._bIgnoreAddressErrors)
                        {
                            throw new FormatMapperException(string.Format("Invalid address information: \"{0}\"", sCalcStr), true);
                        }
                    }
                }
                else if (sc == "L")
                {
                    this.Params[iStartIndx].DataType = ParameterDataTypes.Link;
                    // Resolved like T: references, but through OnFindLinkBackToken, with its own
                    // error message.
                    if (this.OnFindLinkBackToken != null)
                    {
                        FormatMapperEventArgs tmpArgs = new FormatMapperEventArgs();
                        if (string.IsNullOrEmpty(sField))
                        {
                            tmpArgs.Request = sToken;
                        }
                        else
                        {
                            tmpArgs.Request = sToken + "." + sField;
                        }
                        this.OnFindLinkBackToken.Invoke(this, tmpArgs);
                        if (tmpArgs.Success)
                        {
                            this.Params[iStartIndx].ParamIndex1 = Conversions.StrToInt(tmpArgs.Response);
                        }
                    }
                    else
                    {
                        this.Params[iStartIndx].ParamIndex1 = Conversions.StrToInt(sToken);
                    }

                    if (this.Params[iStartIndx].ParamIndex1 <= 0)
                    {
                        throw new FormatMapperException(string.Format("Invalid token name for link: \"{0}\"", sCalcStr), true);
                    }
                }
                else if (sc == "D")
                {
                    this.Params[iStartIndx].DataType = ParameterDataTypes.DiscountTerms;
                    // Term names must match the table exactly; D: has no event and no ignore flag,
                    // so an unknown name always throws.
                    this.Params[iStartIndx].ParamIndex1 = GetConstantFromString(_Terms.GetTermNames(), sToken);
                    if (this.Params[iStartIndx].ParamIndex1 < 0)
                    {
                        throw new FormatMapperException(string.Format("Invalid terms information: \"{0}\"", sCalcStr), true);
                    }
                }
                else if (sc == "F")
                {
                    this.Params[iStartIndx].DataType = ParameterDataTypes.FieldConversion;
                    // Field conversions are looked up by title, then through
                    // OnFindFieldConversion; IgnoreFieldConversionErrors lets a negative index
                    // stay.
                    this.Params[iStartIndx].ParamIndex1 = _FieldConversions.FindIndexByTitle(sToken);
                    if (this.Params[iStartIndx].ParamIndex1 < 0 &&
                        this.OnFindFieldConversion != null)
                    {
                        FormatMapperEventArgs tmpArgs = new FormatMapperEventArgs();
                        tmpArgs.Request = sToken;
                        this.OnFindFieldConversion.Invoke(this, tmpArgs);
                        if (tmpArgs.Success)
                        {
                            this.Params[iStartIndx].ParamIndex1 = Conversions.StrToInt(tmpArgs.Response);
                        }
                    }

                    if ((this.Params[iStartIndx].ParamIndex1 < 0) && (!this._bIgnoreFieldConversionErrors))
                    {
                        throw new FormatMapperException(string.Format("Invalid lookup or default name: \"{0}\"", sCalcStr), true);
                    }
                }
                else
                {
                    // Any other prefix, including one of several characters, is rejected.
                    throw new FormatMapperException(string.Format("Invalid parameter prefix \"{0}\".  Prefix must be A:, C:, D:, F:, I:, L:, R: or T:", sCalcStr), true);
                }
            }
            return iStartIndx;
        }

        // Returns a new Param entry that is a Constant Type
        private int CreateNumParam(string sCalcStr)
        {
            int iStartIndx;
            // Keeps both the text and its numeric value from Conversions.StrToFloat;
            // CreateStrParam below builds the same kind of entry for literal text.
            iStartIndx = this.Params.NewParamByIndex();
            this.Params[iStartIndx].ParamType = ParameterTypes.Constant;
            this.Params[iStartIndx].StrValue = sCalcStr;

            this.Params[iStartIndx].NumValue = Conversions.StrToFloat(sCalcStr);

            return iStartIndx;
        }

        // this is the same as CreateNumParam
        private int CreateStrParam(string sCalcStr)
        {
            int iStartIndx;
            iStartIndx = this.Params.NewParamByIndex();
            this.Params[iStartIndx].ParamType = ParameterTypes.Constant;
            this.Params[iStartIndx].StrValue = sCalcStr;

            this.Params[iStartIndx].NumValue = Conversions.StrToFloat(sCalcStr);

            return iStartIndx;
        }

        // Returns a new Param entry that is a Math Type
        private int CreateMathParam(string sCalcStr)
        {
            int iStartIndx;
            iStartIndx = this.Params.NewParamByIndex();
            this.Params[iStartIndx].ParamType = ParameterTypes.Math;
            // Only the four single-character operators are accepted; a run such as "*-" from
            // ConvertSingleEquationToParams throws here.
            if (sCalcStr == "+")
            {
                this.Params[iStartIndx].MathType = ParameterMathTypes.Addition;
            }
            else if (sCalcStr == "-")
            {
                this.Params[iStartIndx].MathType = ParameterMathTypes.Subtraction;
            }
            else if (sCalcStr == "*")
            {
                this.Params[iStartIndx].MathType = ParameterMathTypes.Multiplication;
            }
            else if (sCalcStr == "/")
            {
                this.Params[iStartIndx].MathType = ParameterMathTypes.Division;
            }
            else
            {
                throw new FormatMapperException(string.Format("Unknown math operator \"{0}\"", sCalcStr), true);
            }
            return iStartIndx;
        }

        /// <summary>
        /// Links each operator in ParamIndexArr to its operands, multiplication and division before
        /// addition and subtraction, and returns the one entry left unused as the root of the
        /// expression.
        /// </summary>
        private int LinkParameters(List<int> ParamIndexArr, int iParamTotal)
        {
            int iLastInd = -1;
            int iCount;
            bool rFound;
            int i = 0;
            // Each pass runs left to right. An operator takes the nearest unused entry on each
            // side, which can be an operator already linked. For "2+3*4", '*' takes 3 and 4, then
            // '+' takes 2 and the '*' entry.
            for (; i < iParamTotal; i++)
            {
                if (Params[ParamIndexArr[i]].ParamType == ParameterTypes.Math)
                {
                    if (Params[ParamIndexArr[i]].MathType == ParameterMathTypes.Multiplication ||
                        Params[ParamIndexArr[i]].MathType == ParameterMathTypes.Division )
                    {
                        // An operator whose operand indexes are already set, such as the root of
                        // an earlier call reached through a [P:n] reference, is left as it is and
                        // serves as an operand.
                        if (Params[ParamIndexArr[i]].ParamIndex1 < 0 && Params[ParamIndexArr[i]].ParamIndex2 < 0)
                        {
                            int j = i - 1;
                            rFound = false;
                            for (; j >= 0 && !rFound; j--)
                            {
                                // Used marks an entry as taken by some operator; the left search
                                // walks back to the nearest entry not yet taken.
                                if (this.Params[ParamIndexArr[j]].Used == false)
                                {
                                    Params[ParamIndexArr[i]].ParamIndex1 = ParamIndexArr[j];
                                    Params[ParamIndexArr[j]].Used = true;
                                    rFound = true;
                                }
                            }
                            if (!rFound)
                            {
                                throw new FormatMapperException("Math operator syntax error \"{0}\"", true);
                            }

                            j = i + 1;
                            rFound = false;
                            for (; j < iParamTotal && !rFound; j++)
                            {
                                if (this.Params[ParamIndexArr[j]].Used == false)
                                {
                                    this.Params[ParamIndexArr[i]].ParamIndex2 = ParamIndexArr[j];
                                    this.Params[ParamIndexArr[j]].Used = true;
                                    rFound = true;
                                }
                            }
                            if (!rFound)
                            {
                                throw new FormatMapperException("Math operator syntax error \"{0}\"", true);
                            }
                        }
                    }
                }
            }

            i = 0;
            // This pass runs after all '*' and '/' links: in "8-3-2" the first '-' takes 8 and 3,
            // and the second takes that '-' on its left and 2 on its right, giving (8-3)-2.
            for (; i < iParamTotal; i++)
            {
                if (Params[ParamIndexArr[i]].ParamType == ParameterTypes.Math)
                {
                    if (Params[ParamIndexArr[i]].MathType == ParameterMathTypes.Addition ||
                        Params[ParamIndexArr[i]].MathType == ParameterMathTypes.Subtraction)
                    {
                        if (Params[ParamIndexArr[i]].ParamIndex1 < 0 && this.Params[ParamIndexArr[i]].ParamIndex2 < 0)
                        {
                            int j = i - 1;
                            rFound = false;
                            for (; j >= 0 && !rFound; j--)
                            {
                                if (this.Params[ParamIndexArr[j]].Used == false)
                                {
                                    this.Params[ParamIndexArr[i]].ParamIndex1 = ParamIndexArr[j];
                                    this.Params[ParamIndexArr[j]].Used = true;
                                    rFound = true;
                                }
                            }
                            if (!rFound)
                            {
                                throw new FormatMapperException("Math operator syntax error \"{0}\"", true);
                            }

                            j = i + 1;
                            rFound = false;
                            for (; j < iParamTotal && !rFound; j++)
                            {
                                if (this.Params[ParamIndexArr[j]].Used == false)
                                {
                                    this.Params[ParamIndexArr[i]].ParamIndex2 = ParamIndexArr[j];
                                    this.Params[ParamIndexArr[j]].Used = true;
                                    rFound = true;
                                }
                            }
                            if (!rFound)
                            {
                                throw new FormatMapperException("Math operator syntax error \"{0}\"", true);
                            }
                        }
                    }
                }
            }
 
            iCount = 0;
            // Exactly one entry should be left unused; an empty list returns -1, and two or more
            // leftovers, such as a number right after a reference in "[C:1]2", throw.
            for (i = 0; i < iParamTotal; i++)
            {
                if (this.Params[ParamIndexArr[i]].Used == false)
                {
                    iLastInd = ParamIndexArr[i];
                    iCount++;
                }
            }
            if (iCount > 1)
            {
                throw new FormatMapperException("Unknown equation syntax error", true);
            }

            return iLastInd;
        }

        /// <summary>
        /// Finds a key by exact, case-sensitive value match; with no match, FirstOrDefault yields a
        /// default pair whose null key becomes -1, and when several keys share a value the first
        /// one enumerated is returned.
        /// </summary>
        private static int GetConstantFromString(Dictionary<int?, string> List, string Value)
        {
            //return the key once it finds it
            int? Keyname = List.FirstOrDefault(x => x.Value == Value).Key;
            if (!Keyname.HasValue)
            {
                return -1;
            }
            else
            {
                return Keyname.Value;
            }
        }

        private static string GetStringFromConstant(Dictionary<int?, string> List, int Value)
        {
            //return the string once you have the key
            string value = string.Empty;
            // For a missing key TryGetValue sets value to null, so null, not an empty string, is
            // returned.
            List.TryGetValue(Value, out value);
            return value;
        }
        #endregion
    }
}
