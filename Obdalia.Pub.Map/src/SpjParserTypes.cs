using System;
using System.Xml;

namespace Obdalia.Pub.Map
{
    /// <summary>
    /// Carries one SpjParser event: a progress or warning text, or the XML node that was just
    /// parsed (the EPP root after the header and at completion, a Transaction after each one).
    /// </summary>
    public class SpjParserEventArgs : EventArgs
    {
        public string Message = "";
        public XmlNode Node;

        public SpjParserEventArgs(string EventData)
        {
            Message = EventData;
        }

        public SpjParserEventArgs(XmlNode EventNode)
        {
            Node = EventNode;
        }

        public delegate void SpjParserEvtHandler(object sender, SpjParserEventArgs e);
    }

    /// <summary>
    /// What Parse does beside building the EPP map; zero does nothing more.
    /// </summary>
    [Flags]
    public enum SpjParserOptions
    {
        GlobalValidation = 0x0001,
        SaveToDisk = 0x0002,
        ThrowUp = 0x0004,
        CreateDatasetSchema = 0x0008,
        CreateDynaFormControls = 0x0010,
        CreateDynamicFormLayout = 0x0020,
        CreatePrintInformation = 0x0040,
        CreatePreviewInformation = 0x0080,
        addPrintPreviewToXMLMap = 0x0100,
        savePrintPreviewToDiskAsRDLC = 0x0200,
        addDynamicFormToXMLMap = 0x0400,
        saveDynamicFormToDisk = 0x0800
    }

    /// <summary>
    /// One entry of a transaction's segment table (SPJSegTable).
    /// </summary>
    public class SegmentData
    {
        public string SegID = "";
        public string Name = "";
        public string LoopID = "";
        public int LoopLevel;
        public bool LoopFlag;
        public int MaxUse;
        public bool Required;
    }

    /// <summary>
    /// One HL loop column of a grid: the loop it shows and the HL code that identifies it.
    /// </summary>
    public class HlEntry
    {
        public string LoopID = "";
        public string HLCode = "";
        public string Caption = "";
    }

    /// <summary>
    /// One cell of a print layout row (SPJPrintInfo).
    /// </summary>
    public class ReportItem
    {
        /// <summary>"Header", "Normal" or "Trailer": the page section the row belongs to.</summary>
        public string CellType = "Normal";
        /// <summary>"Text", "Token", "Param", "LoopStart" or "LoopEnd".</summary>
        public string ItemType = "Text";
        public string Value = "";
        public double Left;
        public double Width;
        public double Height;
        public bool Bold;
        public string LoopID = "";
    }

    /// <summary>
    /// Type codes of published properties as the form designer stored them.
    /// </summary>
    public enum DelphiPropertyTypes
    {
        tkUnknown, tkInteger, tkChar, tkEnumeration, tkFloat, tkString, tkSet, tkClass, tkMethod,
        tkWChar, tkLString, tkWString, tkVariant, tkArray, tkRecord, tkInterface, tkInt64, tkDynArray
    }

    /// <summary>
    /// Type codes of variant values as the form designer stored them.
    /// </summary>
    public enum DelphiVariantTypes
    {
        varEmpty = 0x0000,
        varNull = 0x0001,
        varSmallInt = 0x0002,
        varInteger = 0x0003,
        varSingle = 0x0004,
        varDouble = 0x0005,
        varCurrency = 0x0006,
        varDate = 0x0007,
        varOleStr = 0x0008,
        varDispatch = 0x0009,
        varError = 0x000A,
        varBoolean = 0x000B,
        varVariant = 0x000C,
        varUnknown = 0x000D,
        varByte = 0x0011,
        varString = 0x0100,
        varTypeMask = 0x0FFF,
        varArray = 0x2000,
        varByRef = 0x4000
    }
}
