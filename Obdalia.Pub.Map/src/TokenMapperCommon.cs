/*
 * Declares the shared contracts of a token mapper. Loops (ILoopTableEntry) nest through
 * ParentTable and hold tokens (ITokenTableEntry), and ITokenMapper addresses both by integer id to
 * add, index and count loop instances and to read and write token values as strings. Every enum
 * here is a DataContract, describing token data formats and their subformats, comparison
 * operators, statuses, consolidation and transformation kinds. TokenMapperEventArgs carries a
 * request and response plus flags that handlers write back, and TokenMapperException wraps a
 * failure while keeping its message and Data entries.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obdalia.Pub.Map
{
    /// <summary>
    /// Plain class, not derived from System.EventArgs, passed to the TokenMapperEvtHandler delegate
    /// declared inside it; handlers report back by writing its public fields.
    /// </summary>
    public class TokenMapperEventArgs
    {
        /// <summary>
        /// Cancel and Skip start false while Success and Create start true, so an untouched
        /// instance reads as a successful request with nothing cancelled or skipped.
        /// </summary>
        public bool Cancel;
        public bool Skip;
        /// <summary>
        /// Request and Response start as empty strings rather than null, so readers need no null
        /// check unless a handler assigns null.
        /// </summary>
        public string Request = "";
        public string Response = "";
        public bool Success = true;
        public bool Create = true; // to avoid creating Token/Loop when Get Translation

        public TokenMapperEventArgs() { }

        /// <summary>
        /// Stores EventData as Request; every other field keeps its default.
        /// </summary>
        public TokenMapperEventArgs(string EventData)
        {
            Request = EventData;
        }

        /// <summary>
        /// The delegates are nested in this class, so outside code names them as
        /// TokenMapperEventArgs.TokenMapperEvtHandler and so on.
        /// </summary>
        public delegate void TokenMapperEvtHandler(object sender, TokenMapperEventArgs e);

        public delegate string TokenMapperItemCatalogEvtHandler();

        public delegate void TokenMapperLogAddressStatusEvtHandler(object sender, string sStatusCode, string sAddressCode, string sDocNum);
    }

    /// <summary>
    /// Marked Flags, but Warehouse is 3, equal to Store | DistributionCenter, so HasFlag(Store) is
    /// true for a Warehouse value and a combined Store and DistributionCenter value prints as
    /// Warehouse.
    /// </summary>
    [DataContract(Name = "AddressType")]
    [System.Flags]
    public enum AddressType
    {
        [EnumMember] None = 0,
        [EnumMember] Store = 1,
        [EnumMember] DistributionCenter = 2,
        [EnumMember] Warehouse = 3
    }

    /// <summary>
    /// The general operators and the string and number ones reuse 0 to 5: Equal and None are both
    /// 0, GreaterThan and StringEqual both 3, and so on, so such pairs compare equal and a switch
    /// can carry only one case label per number.
    /// </summary>
    [DataContract(Name = "ComparisonType")]
    public enum ComparisonType
    {
        [EnumMember] Equal = 0,
        [EnumMember] NotEqual = 1,
        [EnumMember] LessThan = 2,
        [EnumMember] GreaterThan = 3,
        [EnumMember] LessThanOrEqual = 4,
        [EnumMember] GreaterThanOrEqual = 5,

        // string based comparators
        [EnumMember] None = 0,
        [EnumMember] Blank = 1,
        [EnumMember] NotBlank = 2,
        [EnumMember] StringEqual = 3,
        [EnumMember] StringNotEqual = 4,
        [EnumMember] InString = 5,
        [EnumMember] StringEqualCI = 6,
        [EnumMember] StringNotEqualCI = 7,
        [EnumMember] InStringCI = 8,

        // number based comparators
        [EnumMember] NumberEqual = 9,
        [EnumMember] NumberNotEqual = 10,
        [EnumMember] NumberGreaterThan = 11,
        [EnumMember] NumberGreaterThanOrEqual = 12,
        [EnumMember] NumberLessThan = 13,
        [EnumMember] NumberLessThanOrEqual = 14,

        // string -> number based compartor
        [EnumMember] IsNumeric = 15
    }

    [DataContract(Name = "ConsolidationType")]
    public enum ConsolidationType
    {
        [EnumMember] None = 0,
        [EnumMember] Key = 1,
        [EnumMember] Value = 2
    }

    /// <summary>
    /// Deactivate is 0, the default of an unset field; no member has the value 11, so a cast of 11
    /// gives an unnamed value.
    /// </summary>
    [DataContract(Name = "DataFormat")]
    public enum DataFormat
    {
        [EnumMember] Deactivate = 0,
        [EnumMember] String = 1,
        [EnumMember] Date = 2,
        [EnumMember] DateY2K = 3,
        [EnumMember] Time = 4,
        [EnumMember] Parsed = 5,
        [EnumMember] Integer = 6,
        [EnumMember] N2 = 7,
        [EnumMember] Real = 8,
        [EnumMember] FixedReal = 9,
        [EnumMember] ForcedReal = 10,
        [EnumMember] List = 12,
        [EnumMember] ListNoErr = 13,
        [EnumMember] GetList = 14,
        [EnumMember] Static = 15,
        [EnumMember] Split = 16,
        [EnumMember] LoopInfo = 17,
        [EnumMember] Unformatted = 18,
        [EnumMember] MoneyInteger = 19,
        [EnumMember] FormattedReal = 20,
        [EnumMember] MoneyReal = 21,
        [EnumMember] BinaryAttachment = 22,
        [EnumMember] DateTime = 23
    }

    /// <summary>
    /// Loops nest through ParentTable, and each loop lists its tokens while each token points back
    /// through LoopTable, so the two links describe one relation from both ends.
    /// </summary>
    public interface ILoopTableEntry
    {
        int Id { get; set; }
        string Path { get; set; }
        string Name { get; set; }
        string Title { get; set; }
        ILoopTableEntry ParentTable { get; set; }
        List<ITokenTableEntry> Tokens { get; set; }
        bool Consolidate { get; set; }
        bool Transform { get; set; }
        bool Required { get; set; }
    }

    /// <summary>
    /// Loops and tokens are addressed by integer ids; GetLoopCount, GetLoopIndex and SetLoopIndex
    /// also take a loop name, and token values pass in and out as strings.
    /// </summary>
    public interface ITokenMapper
    {
        ILoopTableEntry FindLoop(int LoopId);

        ITokenTableEntry FindToken(int TokenId);

        int FindTokenByCaption(string Caption, bool ItemsOnly);

        bool FindTokenValue(int Link, string value);

        bool IsChildToken(int LoopId, int TokenId);

        bool IsTokenInLoop(int TokenId, int LoopId, bool value);

        int GetParentLoopId(int LoopId);

        void AddLoop(int LoopId);

        void AddLoop(int LoopId, bool ForceAdd, bool AddChildren);

        void CommitLoop(int LoopId);

        void DeleteLoop(int LoopId, int LoopIndex);

        bool IsLoopEmpty(int LoopId);

        int GetLoopCount(int LoopId);

        int GetLoopCount(string LoopName);

        int GetLoopTotalCount(int LoopId);

        int GetLoopIndex(int LoopId);

        int GetLoopIndex(string LoopName);

        int SetLoopIndex(int LoopId, int index);

        int SetLoopIndex(string LoopName, int index);

        string AddValue(int TokenId, string value);

        string GetValue(int TokenId);

        void SetValue(int TokenId, string value);

        bool LoopTraceSet(int LoopId);

        bool LoopTraceSet(int LoopID, int TokenID, string Value);

        bool LoopTraceNext();

        bool LoopTraceEof();

        void LoopTraceFinish();

        void LoopTableSave();

        void LoopTableRestore();

        int LoopTraceCount { get; }

        int LoopTraceIndex { get; set; }

        int LabelingTareLoopID { get; set; }

        int LabelingOrderLoopID { get; set; }

        int LabelingItemLoopID { get; set; }

        int LabelingPackLoopID { get; set; }

        bool CheckParentLoop { get; set; }

        int ParentLoopToCheck { get; set; }

        int PrimaryItemID { get; set; }

        int ItemTranslationID { get; set; }

        int TurnaroundOrderLoopID { get; set; }

        int TurnaroundItemLoopID { get; set; }

        int TurnaroundPackLoopID { get; set; }

        string PartnerName { get; }

        string TransactionName { get; }

        string FileVersion { get; }

        string EDFPrefix { get; }

        string TransactionID { get; }

        string EDIVersion { get; }

        string TxnPlugInName { get; }

        string TxnPlugInVersion { get; }

        string DocumentContents { get; set; }

        string AddressCodeID { get; set; }

        string AddressStoreCode { get; set; }

        string AddressZipCode { get; set; }

        bool HasCounters { get; }

        bool UseListValues { get; set; }

        string ShippingExportRow { get; set; }

        /// <summary>
        /// This Class allows easy updates to Token or Counters
        /// </summary>
        TokenMapperValue Value { get; set; }

        /// <summary>
        /// This classs allows the setting or retrieval of token or Loop Index.
        /// </summary>
        TokenMapperLoopIndex LoopIndex { get; set; }

        /// <summary>
        /// Unlike Value and LoopIndex, LoopCount has no setter.
        /// </summary>
        TokenMapperLoopCount LoopCount { get; }

        List<ILoopTableEntry> Loops { get; set; }

        // {tokenId, ITokenTableEntry}  
        Dictionary<int, ITokenTableEntry> Tokens { get; set; }

        void SetImportDefaults(string value);

        void SetCreationDefaults(string value);

        void SetLoopDefaults(string value);
        void CreateTransaction();
        void CreateTransaction(string PartnerName, string TransactionName, string Version);

        string ParseUCC128(string value, int type);
    }

    /// <summary>
    /// SubType numbers overlap across SubFormat groups, so a SubType value alone does not say which
    /// group it belongs to.
    /// </summary>
    public interface ITokenTableEntry
    {
        int Id { get; set; }
        ILoopTableEntry LoopTable { get; set; }
        DataFormat DataType { get; set; }
        SubFormat SubType { get; set; }
        int MinLength { get; set; }
        int MaxLength { get; set; }
        bool Manditory { get; set; }
        string Default { get; set; }
        bool IsCounter { get; set; }
        int Group { get; set; }
        string Caption { get; set; }
        bool ItemTranslation { get; set; }
    }

    /// <summary>
    /// Adds no members of its own; the two-argument form folds the wrapped exception's message and
    /// Data into this one.
    /// </summary>
    public class TokenMapperException : System.Exception
    {

        public TokenMapperException(string message) : base(message)
        {
        }

        /// <summary>
        /// Joins the messages with a carriage return and skips one level of nesting: wrapping
        /// exception A whose InnerException is B gives Message "message\r" plus A's message, with
        /// InnerException B, while an A without an inner exception becomes the InnerException
        /// itself.
        /// </summary>
        public TokenMapperException(string message, System.Exception exc) : base(message + "\r" + exc.Message, (exc.InnerException == null) ? exc : exc.InnerException)
        {
            CopyExceptionData(exc);
        }
        
        /// <summary>
        /// Copies each Data entry from the wrapped exception itself, even when its inner exception
        /// was taken as InnerException; this.Data starts empty and the source keys are already
        /// unique, so Add meets no duplicate key.
        /// </summary>
        private void CopyExceptionData(System.Exception exc)
        {

            // Skips the loop when the source has no entries; the null test covers an override of
            // the virtual Data property that returns null.
            if ((exc.Data != null) && exc.Data.Count > 0)
            {

                foreach (DictionaryEntry d in exc.Data)
                {
                    this.Data.Add(d.Key, d.Value);
                }
            }
        }
    }

    /// <summary>
    /// Powers of two, so states combine: New | Modified is 3, and HasFlag tests one state at a
    /// time.
    /// </summary>
    [DataContract(Name = "LoopStatus")]
    [System.Flags]
    public enum LoopStatus
    {
        [EnumMember] None = 0,
        [EnumMember] New = 1,
        [EnumMember] Modified = 2,
        [EnumMember] Deleted = 4
    }

    [DataContract(Name = "SpecialTokens")]
    public enum SpecialTokens
    {
        [EnumMember] Terms = 1,
        [EnumMember] Date = 2,
        [EnumMember] Time = 3,
        [EnumMember] PartnerName = 4,
        [EnumMember] EppName = 5,
        [EnumMember] NewLine = 6,
        [EnumMember] Comma = 7,
        [EnumMember] TransName = 8,
        [EnumMember] Version = 9,
        [EnumMember] TransType = 10,
        [EnumMember] EppPartnerName = 11,
        [EnumMember] PrintTitle = 12,
        [EnumMember] ExportFormat = 13,
        /// <summary>
        /// Min and Max alias the first and last members, bounding the range 1 to 13 inclusive; they
        /// carry no EnumMember, so the data contract does not list them as names.
        /// </summary>
        Min = Terms,
        Max = ExportFormat
    }

    /// <summary>
    /// Each group restarts at 0, so one number has a different name in every group: 1 is
    /// MultiTokenGetSet, LoopIndex, SplitJoin, TimeHHMMSS, DateCentury and DateTimeCCYYMMDDHHMMSS.
    /// SplitDefault is the only negative value.
    /// </summary>
    [DataContract(Name = "SubFormat")]
    public enum SubFormat
    {
        [EnumMember] MultiTokenSetAll = 0,
        [EnumMember] MultiTokenGetSet = 1,
        [EnumMember] MultiTokenFind = 2,

        [EnumMember] LoopCount = 0,
        [EnumMember] LoopIndex = 1,

        [EnumMember] SplitDefault = -1,
        [EnumMember] SplitNoSplit = 0,
        [EnumMember] SplitJoin = 1,
        [EnumMember] SplitJoinSpace = 2,
        [EnumMember] SplitJoinParagraph = 3,
        [EnumMember] SplitJoinMixed = 4,
        [EnumMember] SplitForces = 5,
        [EnumMember] TimeHHMM = 0,
        [EnumMember] TimeHHMMSS = 1,

        [EnumMember] DateYYMMDD = 0,
        [EnumMember] DateCentury = 1,
        [EnumMember] DateCCYYMMDD = 2,
        [EnumMember] DateCCYYMM = 3,
        [EnumMember] DateMMDDCCYY = 4,
        [EnumMember] DateMMDDYY = 5,
        [EnumMember] DateMMDD = 6,
        [EnumMember] DateMMYY = 7,
        [EnumMember] DateDDMMCCYY = 8,
        [EnumMember] DateDDMMYY = 9,

        [EnumMember] DateTimeCCYYMMDDHHMM = 0,
        [EnumMember] DateTimeCCYYMMDDHHMMSS = 1,
        [EnumMember] DateTimeCCYYMMDDHHMMSSFFF = 2,
        [EnumMember] DateTimeCCYYMMDDHHMMSSZHHMM = 3,
        [EnumMember] DateTimeCCYYMMDDHHMMZHHMM = 4,
        [EnumMember] DateTimeCCYYMMDDTHHMM = 5,
        [EnumMember] DateTimeDDMMYYHHMM = 6,
        [EnumMember] DateTimeDDMMCCYYHHMM = 7,
        [EnumMember] DateTimeMMDDHHMM = 8,
        [EnumMember] DateTimeYYMMDDHHMM = 9,
        [EnumMember] DateTimeYYMMDDHHMMSS = 10,
        [EnumMember] DateTimeYYMMDDHHMMZHHMM = 11,
        /// <summary>
        /// No subtype, read as zero decimal places by the numeric formats. Not an EnumMember, so
        /// the data contract keeps its names for 0.
        /// </summary>
        Zero = 0
    }

    /// <summary>
    /// Powers of two; RequiredByUser is a separate bit from Required, so both can be set at once,
    /// for example Required | Visible | RequiredByUser is 11.
    /// </summary>
    [DataContract(Name = "TokenStatus")]
    [System.Flags]
    public enum TokenStatus
    {
        [EnumMember] None = 0,
        [EnumMember] Required = 1,
        [EnumMember] Visible = 2,
        [EnumMember] Disabled = 4,
        [EnumMember] RequiredByUser = 8
    }

    /// <summary>
    /// DataContract without a Name, so the contract name is the type name.
    /// </summary>
    [DataContract]
    public enum TransformationType
    {
        [EnumMember] None = 0,
        [EnumMember] Key = 1,
        [EnumMember] Move = 2,
        [EnumMember] Copy = 3
    }
}
