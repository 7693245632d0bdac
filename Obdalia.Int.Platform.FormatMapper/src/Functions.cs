/*
 * Builds, for each instance, a map from function-type number to a formula function name. The
 * constructor first adds a fixed run of names, then adds some only when the given version is high
 * enough, and finally copies in the four file functions from FileFunctions.Functions. Every entry
 * goes through Dictionary.Add, so if two entries share an enum value the constructor throws
 * ArgumentException. After construction the map is only read, through FunctionNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// Builds the list of formula function names offered for a given version, keyed by function
    /// type.
    /// </summary>
    public class Functions 
    {
        /// <summary>
        /// Keys are nullable ints so the map matches other name lists of the same type.
        /// </summary>
        private Dictionary<int?, string> oFunctionNames = new Dictionary<int?, string>();
        /// <summary>
        /// Returns the same dictionary instance each time, not a copy, so a caller that adds or
        /// removes entries changes what every later reader of this instance sees.
        /// </summary>
        public Dictionary<int?, string> FunctionNames
        {
            get
            {
                return oFunctionNames;
            }
        }


        /// <summary>
        /// Version gates only three entries, and every other name is added whatever the version.
        /// Each key is the enum value cast to int, which the dictionary stores as int?.
        /// </summary>
        public Functions(BspVersion Version)
        {
            // Add throws on a repeated key, so each enum member may appear only once in this
            // constructor, including the file functions merged at the end.
            oFunctionNames.Add((int)ParameterFunctionTypes.Sum, "@SUM");
            oFunctionNames.Add((int)ParameterFunctionTypes.Num, "@NUM");
            oFunctionNames.Add((int)ParameterFunctionTypes.String, "@STRING");
            oFunctionNames.Add((int)ParameterFunctionTypes.LTrim, "@TRIM_LEFT");
            oFunctionNames.Add((int)ParameterFunctionTypes.RTrim, "@TRIM_RIGHT");
            oFunctionNames.Add((int)ParameterFunctionTypes.Trim, "@TRIM");
            oFunctionNames.Add((int)ParameterFunctionTypes.Switch, "@SWITCH");
            oFunctionNames.Add((int)ParameterFunctionTypes.Copy, "@COPY");
            oFunctionNames.Add((int)ParameterFunctionTypes.DateAdd, "@DATEADD");
            oFunctionNames.Add((int)ParameterFunctionTypes.Int, "@INT");
            oFunctionNames.Add((int)ParameterFunctionTypes.Sign, "@SIGN");
            oFunctionNames.Add((int)ParameterFunctionTypes.Instr, "@INSTR");
            oFunctionNames.Add((int)ParameterFunctionTypes.Len, "@LEN");
            oFunctionNames.Add((int)ParameterFunctionTypes.Abs, "@ABS");
            oFunctionNames.Add((int)ParameterFunctionTypes.StripChars, "@STRIP_CHARS");
            oFunctionNames.Add((int)ParameterFunctionTypes.Unescape, "@UNESCAPE");
            oFunctionNames.Add((int)ParameterFunctionTypes.ReplaceString, "@REPLACE_STRING");
            oFunctionNames.Add((int)ParameterFunctionTypes.UpperCase, "@UPPER_CASE");
            oFunctionNames.Add((int)ParameterFunctionTypes.LowerCase, "@LOWER_CASE");
            oFunctionNames.Add((int)ParameterFunctionTypes.Ucc128Parse, "@UCC128_PARSE");
            oFunctionNames.Add((int)ParameterFunctionTypes.RoundReal, "@REAL_ROUND");
            oFunctionNames.Add((int)ParameterFunctionTypes.TruncateReal, "@REAL_TRUNCATE");
            oFunctionNames.Add((int)ParameterFunctionTypes.IfThenElse, "@IF_THEN_ELSE");

            // The OR/AND conditional forms exist only from Version3 onward, and IS_NUMERIC only
            // from Version27. Earlier versions must not list them.
            if (Version >= BspVersion.UnknownVersion3 )
            {
                oFunctionNames.Add((int)ParameterFunctionTypes.IfOrThenElse, "@IF_OR_THEN_ELSE");
                oFunctionNames.Add((int)ParameterFunctionTypes.IfAndThenElse, "@IF_AND_THEN_ELSE");
            }

            if (Version >= BspVersion.Version27)
            {
                oFunctionNames.Add((int)ParameterFunctionTypes.IsNumeric, "@IS_NUMERIC");
            }

            // These names are added for every version, after the gated ones.
            oFunctionNames.Add((int)ParameterFunctionTypes.StrEqual, "@STR_EQUAL");
            oFunctionNames.Add((int)ParameterFunctionTypes.InstrCS, "@INSTR_CS");
            oFunctionNames.Add((int)ParameterFunctionTypes.StrEqualCS, "@STR_EQUAL_CS");

            oFunctionNames.Add((int)ParameterFunctionTypes.IsChildToken, "@IS_CHILD");

            oFunctionNames.Add((int)ParameterFunctionTypes.Case, "@CASE");
            oFunctionNames.Add((int)ParameterFunctionTypes.IsTranslatable, "@IS_TRANSLATABLE");
            oFunctionNames.Add((int)ParameterFunctionTypes.IndexValue, "@INDEXVALUE");
            oFunctionNames.Add((int)ParameterFunctionTypes.FirstValue, "@FIRSTVALUE");
            oFunctionNames.Add((int)ParameterFunctionTypes.LastValue, "@LASTVALUE");
            oFunctionNames.Add((int)ParameterFunctionTypes.Error, "@ERROR");

            // Add the file functions
            foreach (KeyValuePair<ParameterFunctionTypes, string> oFunction in FileFunctions.Functions)
            {
                // This loop runs last, so the file functions follow all other entries. For
                // example, FileSum maps to "@FILESUM" here.
                oFunctionNames.Add((int)oFunction.Key, oFunction.Value);
            }
        }
    }
}
