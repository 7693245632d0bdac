/*
 * Represents one parsed mapping parameter: a ParamType, an integer subtype whose meaning depends
 * on that type, numeric and string values, a variable-length list of integer indices, and a Used
 * flag. DataType, MathType, LogicType and FunctionType each reinterpret the shared ParamSubType.
 * Setting one of them therefore also switches ParamType, and the others then read as Undefined.
 * ParamIndex1 to ParamIndex5 and ParamIndexString are all views over the single ParamIndex list,
 * which is padded with -1 as needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Obdalia.Int.Platform.FormatMapper
{
    public class Param
    {
        
        public const string PREFIX_COLUMN           = "C";
        public const string PREFIX_TOKENS           = "T";
        public const string PREFIX_INFORMATION      = "I";
        public const string PREFIX_ADDRESS          = "A";
        public const string PREFIX_DISCOUNT_TERMS   = "D";
        public const string PREFIX_LINKED_TOKENS    = "L";
        public const string PREFIX_ROWS             = "R";
        public const string PREFIX_FIELD_CONVERSION = "F";
        public const string PREFIX_PARAMETER        = "P";

        // Type: Constant, Column, Math, Function
        // subType: data type, math type, parameter type
        public ParameterTypes ParamType;
        /// <summary>
        /// Stored as a plain int; read it through the typed property that matches ParamType rather
        /// than directly.
        /// </summary>
        public int            ParamSubType;
        public double         NumValue;
        public string         StrValue = "";
        /// <summary>
        /// Backing list for every index accessor below; -1 marks an unset slot.
        /// </summary>
        public List<int>      ParamIndex = new List<int>();
        public bool           Used      = false;
         

        public string UnparsedEquation = null;

        #region ParmaterIndex Interface

        //KEEP THESE.  They are used when we have to use the arrays.
        public int Count
        {
            // Includes any -1 padding added by earlier reads or writes of ParamIndex1 to
            // ParamIndex5.
            get
            {
                return ParamIndex.Count;
            }
        }
        /// <summary>
        /// Reading past the end grows the list. On an empty list, reading ParamIndex3 appends three
        /// -1 entries and returns -1, and Count becomes 3.
        /// </summary>
        protected int GetParamIndexValue(int index)
        {
            while (ParamIndex.Count <= index)
                ParamIndex.Add(-1);

            return ParamIndex[index];
        }
        /// <summary>
        /// Pads with -1 up to index before writing, so setting ParamIndex4 on an empty list yields
        /// [-1, -1, -1, value].
        /// </summary>
        protected void SetParamIndexValue(int index, int value)
        {
            while (ParamIndex.Count <= index)
                ParamIndex.Add(-1);

            ParamIndex[index] = value;
        }
        public void Add(int value)
        {
            ParamIndex.Add(value);
        }
        public void Clear()
        {
            ParamIndex.Clear();
        }
        
        /// <summary>
        /// Round-trips the list as pipe-separated integers, e.g. [3, -1, 7] becomes "3|-1|7" and
        /// back.
        /// </summary>
        public string ParamIndexString
        {
            get
            {
                var sOut = new StringBuilder();
                for (int i = 0; i < ParamIndex.Count; i++)
                {
                    if (i > 0)
                        sOut.Append('|');
                    sOut.Append(ParamIndex[i].ToString());
                }
                return sOut.ToString();
            }
            set
            {
                // The list is cleared before parsing, so a null or empty value leaves no indices.
                ParamIndex.Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    foreach (var s in value.Split('|'))
                    {
                        // Convert.ToInt32 throws FormatException for a non-numeric or empty piece,
                        // such as the middle of "1||2"; the list then keeps only the entries
                        // parsed before it.
                        ParamIndex.Add(Convert.ToInt32(s));
                    }
                }
            }
        }
        /// <summary>
        /// Slot 0; SpecialType also reads this slot.
        /// </summary>
        public int ParamIndex1
        {
            get
            {
                return GetParamIndexValue(0);
            }
            set
            {
                SetParamIndexValue(0, value);
            }
        }
        public int ParamIndex2
        {
            get
            {
                return GetParamIndexValue(1);
            }
            set
            {
                SetParamIndexValue(1, value);
            }
        }
        public int ParamIndex3
        {
            get
            {
                return GetParamIndexValue(2);
            }
            set
            {
                SetParamIndexValue(2, value);
            }
        }
        public int ParamIndex4
        {
            get
            {
                return GetParamIndexValue(3);
            }
            set
            {
                SetParamIndexValue(3, value);
            }
        }
        public int ParamIndex5
        {
            get
            {
                return GetParamIndexValue(4);
            }
            set
            {
                SetParamIndexValue(4, value);
            }
        }
        #endregion


        public ParameterDataTypes DataType
        {
            get
            {
                // Returns Undefined whenever ParamType is not Data, so a subtype left by another
                // type is never read as a data type.
                if (ParamType != ParameterTypes.Data)
                    return ParameterDataTypes.Undefined;

                return (ParameterDataTypes)ParamSubType;
            }
            set
            {
                // Setting a data type also makes this a Data parameter, replacing any previous
                // type and subtype; the three properties below follow the same pattern.
                ParamType = ParameterTypes.Data;
                ParamSubType = (int)value; 
            }
        }
        public ParameterMathTypes MathType
        {
            get
            {
                if (ParamType != ParameterTypes.Math)
                    return ParameterMathTypes.Undefined;

                return (ParameterMathTypes)ParamSubType;
            }
            set
            {
                ParamType = ParameterTypes.Math;
                ParamSubType = (int)value;
            }
        }
        public ParameterLogicTypes LogicType
        {
            get
            {
                if (ParamType != ParameterTypes.LogicOperation)
                    return ParameterLogicTypes.Undefined;

                return (ParameterLogicTypes)ParamSubType;
            }
            set
            {
                ParamType = ParameterTypes.LogicOperation;
                ParamSubType = (int)value;
            }
        }
        public ParameterFunctionTypes FunctionType
        {
            get
            {
                if (ParamType != ParameterTypes.Function)
                    return ParameterFunctionTypes.Undefined;

                return (ParameterFunctionTypes)ParamSubType;
            }
            set
            {
                ParamType = ParameterTypes.Function;
                ParamSubType = (int)value;
            }
        }
        /// <summary>
        /// Only meaningful for Data parameters whose data type is Information. It reads
        /// ParamIndex1, so on an empty index list it pads the list and returns
        /// (ParameterSpecialTypes)(-1).
        /// </summary>
        public ParameterSpecialTypes SpecialType
        {
            get
            {
                if (DataType != ParameterDataTypes.Information)
                    return ParameterSpecialTypes.Undefined;
                else
                    return (ParameterSpecialTypes)ParamIndex1; // The special type is always the first param index.
            }
        }

    }
}
