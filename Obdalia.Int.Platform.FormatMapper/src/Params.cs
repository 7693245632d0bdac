/*
 * Keeps an ordered, growable list of Param objects that callers address by position.
 * NewParamByIndex appends a reset entry and returns that position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdalia.Int.Platform.FormatMapper
{
    public class Params
    {
        protected List<Param>               oParams = new List<Param>();
        /// <summary>
        /// The getter returns null for an out-of-range index, but the setter passes the index
        /// straight to the list and throws ArgumentOutOfRangeException instead.
        /// </summary>
        public Param this[int index]
        {
            get
            {
                if (index >= 0 && index < oParams.Count)
                    return oParams[index];

                return null;
            }
            set
            {
                oParams[index] = value;
            }
        }
        /// <summary>
        /// Returns the live backing list, so changes made through it change this collection.
        /// </summary>
        public List<Param> Param
        {
            get
            {
                return oParams;
            }
        }

        public void Clear()
        {
            oParams.Clear();
        }
        public Param Add()
        {
            Param oParam = new Param();
            
            oParams.Add(oParam);

            return oParam;
        }
        public Param Add(Param value)
        {
            oParams.Add(value);
            return value;
        }
        public Param Insert(Param value, int index)
        {
            oParams.Insert(index, value);
            return value;
        }
        /// <summary>
        /// Removes by reference rather than by position: if the same Param instance is stored more
        /// than once, its first occurrence is removed, which may not be the one at index.
        /// </summary>
        public void Remove(int index)
        {
            oParams.Remove(oParams[index]);
        }
        public int Count
        {
            get
            {
                return oParams.Count;
            }
        }

        /// <summary>
        /// Truncates or pads with new default Param objects until Count equals iTotal. With 5
        /// entries, SetNumParams(3) drops entries 3 and 4 and SetNumParams(7) appends two. A
        /// negative iTotal makes RemoveRange throw.
        /// </summary>
        public void SetNumParams(int iTotal)
        {
            if (iTotal < oParams.Count)
                oParams.RemoveRange(iTotal, oParams.Count - iTotal);
            else
                while (iTotal > oParams.Count)
                    Add();
        }

        /// <summary>
        /// Appends a Constant parameter with empty values and five -1 indices and returns its
        /// position, which is Count - 1 after the append.
        /// </summary>
        public int NewParamByIndex()
        {    
            Param oParam = Add();
            
            oParam.ParamType = ParameterTypes.Constant;
            oParam.ParamSubType = 0;
            oParam.StrValue = "";
            oParam.NumValue = 0;
            oParam.ParamIndex1 = -1;
            oParam.ParamIndex2 = -1;
            oParam.ParamIndex3 = -1;
            oParam.ParamIndex4 = -1;
            oParam.ParamIndex5 = -1;

            oParam.Used = false;

            return oParams.Count - 1;
        }

        public void SaveData(System.IO.Stream stream)
        {
        }

        public void ReadData(System.IO.Stream stream)
        {
        }
    }
}
