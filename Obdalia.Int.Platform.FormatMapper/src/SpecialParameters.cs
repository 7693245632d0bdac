/*
 * Holds three lookup tables from Information field type number to display name: an accounting
 * group, a misc group, and their union. The constructor fills accounting, then misc, and only then
 * builds the union by copying both. Additions made later to either group, through the returned
 * live dictionaries, never reach the union, because it is a separate copy. Callers either take a
 * whole table, through the properties or SpecialParamaterNames, or look up one name, either plain
 * or wrapped in the "[I:...]" form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// Display names for Information fields, grouped as accounting and misc, plus their union.
    /// </summary>
    public class SpecialParameters
    {

        /// <summary>
        /// Filled only at the end of the constructor from the other two maps, so it reflects their
        /// contents at that moment.
        /// </summary>
        private Dictionary<int?, string> oAllNames = new Dictionary<int?, string>();
        private Dictionary<int?, string> oMiscNames = new Dictionary<int?, string>();
        private Dictionary<int?, string> oAccountingNames = new Dictionary<int?, string>();

        /// <summary>
        /// The two groups are built first because the union loop below reads them, and it would
        /// come out short if it ran earlier.
        /// </summary>
        public SpecialParameters()
        {
            // Keys are enum values cast to int. Add throws on a repeat within one group, but the
            // same type may sit in both groups.
            oAccountingNames.Add((int)ParameterSpecialTypes.AccountId, "Account ID");
            oAccountingNames.Add((int)ParameterSpecialTypes.GlIncomeAccount, "GL Account - Income");
            oAccountingNames.Add((int)ParameterSpecialTypes.GlExpenseAccount, "GL Account - Expense");
            oAccountingNames.Add((int)ParameterSpecialTypes.GlCostOfSalesAccount, "GL Account - Cost of Sales");
            oAccountingNames.Add((int)ParameterSpecialTypes.ReceivableAccount, "Accounts Receivable");
            oAccountingNames.Add((int)ParameterSpecialTypes.PayableAccount, "Accounts Payable");
            oAccountingNames.Add((int)ParameterSpecialTypes.InvoiceNumber, "User Invoice Number");
            oAccountingNames.Add((int)ParameterSpecialTypes.TradingPartnerName, "Trading Partner Name");
            oAccountingNames.Add((int)ParameterSpecialTypes.UserItemId, "User Item ID - export");

            
            oMiscNames.Add((int)ParameterSpecialTypes.RowCount, "Total Row Count");
            oMiscNames.Add((int)ParameterSpecialTypes.ItemNumber, "Item Loop Index");
            oMiscNames.Add((int)ParameterSpecialTypes.TransactionNumber, "Transaction Index");
            oMiscNames.Add((int)ParameterSpecialTypes.PackIndex, "Pack Index");
            oMiscNames.Add((int)ParameterSpecialTypes.PackCount, "Pack Count");
            oMiscNames.Add((int)ParameterSpecialTypes.OrderIndex, "Order Index");
            oMiscNames.Add((int)ParameterSpecialTypes.OrderCount, "Order Count");
            oMiscNames.Add((int)ParameterSpecialTypes.TareIndex, "Tare Index");
            oMiscNames.Add((int)ParameterSpecialTypes.TareCount, "Tare Count");
            // Trading Partner Name is in both groups. The union keeps the accounting entry because
            // accounting is copied first and duplicates are skipped.
            oMiscNames.Add((int)ParameterSpecialTypes.TradingPartnerName, "Trading Partner Name");
            oMiscNames.Add((int)ParameterSpecialTypes.FileRowIndex, "Row Index - File");
            oMiscNames.Add((int)ParameterSpecialTypes.TransactionRowIndex, "Row Index - Transaction");
            oMiscNames.Add((int)ParameterSpecialTypes.FileRowCount, "Row Count - File");
            oMiscNames.Add((int)ParameterSpecialTypes.TransactionRowCount, "Row Count - Transaction");
            oMiscNames.Add((int)ParameterSpecialTypes.ParentFileRowIndex, "Parent Index - File");
            oMiscNames.Add((int)ParameterSpecialTypes.ParentTxnRowIndex, "Parent Index - Transaction");
            oMiscNames.Add((int)ParameterSpecialTypes.Ucc128, "UCC-128");
            oMiscNames.Add((int)ParameterSpecialTypes.CompanyName, "Company Name");
            oMiscNames.Add((int)ParameterSpecialTypes.CustomerID, "Customer ID");
            oMiscNames.Add((int)ParameterSpecialTypes.TradingPartnerID, "Trading Partner ID");
            oMiscNames.Add((int)ParameterSpecialTypes.UniqueDocumentID, "Unique Document ID");
            oMiscNames.Add((int)ParameterSpecialTypes.IntegratedTxnID, "Integrated Transaction ID");
            oMiscNames.Add((int)ParameterSpecialTypes.InternalCompanyID, "Internal Company ID");
            oMiscNames.Add((int)ParameterSpecialTypes.TxnOrderIndex, "Txn Order Index");
            oMiscNames.Add((int)ParameterSpecialTypes.TxnTareIndex, "Txn Tare Index");
            oMiscNames.Add((int)ParameterSpecialTypes.TxnPackIndex, "Txn Pack Index");
            oMiscNames.Add((int)ParameterSpecialTypes.TxnItemIndex, "Txn Item Index");
            // Accounting entries go in with a plain Add, because their keys are already unique in
            // their own dictionary.
            foreach (int eKey in oAccountingNames.Keys)
            {
                // Every key here comes from an enum cast, so none is null when read back as int.
                oAllNames.Add(eKey, oAccountingNames[eKey]);
            }
            foreach (int eKey in oMiscNames.Keys)
            {
                // Without this check, Add would throw ArgumentException on TradingPartnerName,
                // which accounting has already put in.
                if (!oAllNames.ContainsKey(eKey))
                {
                    oAllNames.Add(eKey, oMiscNames[eKey]);
                }
            }
        }

        /// <summary>
        /// Any group other than Misc or Accounting gets the union. The returned dictionaries are
        /// the live internal ones, so changing them changes every later lookup.
        /// </summary>
        public Dictionary<int?, string> SpecialParamaterNames(ParameterSpecialTypeGroups Type)
        {
            // The default branch also catches any undefined group value, so no input returns null.
            switch (Type)
            {
                case ParameterSpecialTypeGroups.Misc:
                    return oMiscNames;
                case ParameterSpecialTypeGroups.Accounting:
                    return oAccountingNames;
                default:
                    return oAllNames;
            }
        }

        /// <summary>
        /// The same instance as SpecialParamaterNames returns for any group other than Misc or
        /// Accounting.
        /// </summary>
        public Dictionary<int?, string> AllSpecialParamaterNames
        {
            get
            {
                return oAllNames;
            }
        }

        public Dictionary<int?, string> MiscSpecialParamaterNames
        {
            get
            {
                return oMiscNames;
            }
        }

        public Dictionary<int?, string> AccountingSpecialParamaterNames
        {
            get
            {
                return oAccountingNames;
            }
        }

        /// <summary>
        /// The cast to int? matches the key type. An empty result means the type is not in the
        /// accounting group. For example, RowCount gives "" here but "Total Row Count" from
        /// GetMiscParamName.
        /// </summary>
        public string GetAccountingParamName(ParameterSpecialTypes type)
        {
            if (!oAccountingNames.TryGetValue((int?)type, out string eParamName))
                eParamName = string.Empty;
            return eParamName;
        }

        public string GetMiscParamName(ParameterSpecialTypes type)
        {
            if (!oMiscNames.TryGetValue((int?)type, out string eParamName))
                eParamName = string.Empty;
            return eParamName;
        }

        /// <summary>
        /// Searches the union, so a type in either group resolves. TradingPartnerName gets the
        /// accounting text, which reads the same as the misc one.
        /// </summary>
        public string GetParamName(ParameterSpecialTypes type)
        {

            if (!oAllNames.TryGetValue((int?)type, out string eParamName))
                eParamName = string.Empty;
            return eParamName;
        }

        /// <summary>
        /// Wraps the name as "[I:name]", the Information prefix form. An unknown type gives an
        /// empty string, not "[I:]".
        /// </summary>
        public string GetFormattedAccountingParamName(ParameterSpecialTypes type)
        {
            // Example: AccountId gives "[I:Account ID]", while RowCount, which is not an
            // accounting type, gives "".
            if (!oAccountingNames.TryGetValue((int?)type, out string eParamName))
                return string.Empty;
            return "[I:" + eParamName + "]";
        }

        /// <summary>
        /// Same form as the accounting version, but looked up in the misc group. Example: RowCount
        /// gives "[I:Total Row Count]".
        /// </summary>
        public string GeFormattedMiscParamName(ParameterSpecialTypes type)
        {
            if (!oMiscNames.TryGetValue((int?)type, out string eParamName))
                return string.Empty;
            return "[I:" + eParamName + "]";
        }

        public string GetFormattedParamName(ParameterSpecialTypes type)
        {

            // Looks up the union, so either group's types work. Example: GlIncomeAccount gives
            // "[I:GL Account - Income]".
            if (!oAllNames.TryGetValue((int?)type, out string eParamName))
                return string.Empty;
            return "[I:" + eParamName + "]";
        }
    }
}
