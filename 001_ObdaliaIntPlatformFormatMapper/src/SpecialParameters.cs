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

        private Dictionary<int?, string> oAllNames = new Dictionary<int?, string>();
        private Dictionary<int?, string> oMiscNames = new Dictionary<int?, string>();
        private Dictionary<int?, string> oAccountingNames = new Dictionary<int?, string>();

        public SpecialParameters()
        {
            oAccountingNames.Add((int)ParameterSpecialTypes.AccountId, "Account ID");
            oAccountingNames.Add((int)ParameterSpecialTypes.GrossAccount, "GL Account - Income");
            oAccountingNames.Add((int)ParameterSpecialTypes.NetAccount, "GL Account - Expense");
            oAccountingNames.Add((int)ParameterSpecialTypes.CostOfSalesAccount, "GL Account - Cost of Sales");
            oAccountingNames.Add((int)ParameterSpecialTypes.AccountReceivableAccount, "Accounts Receivable");
            oAccountingNames.Add((int)ParameterSpecialTypes.AccountPayableAccount, "Accounts Payable");
            oAccountingNames.Add((int)ParameterSpecialTypes.UserInvoiceNumber, "User Invoice Number");
            oAccountingNames.Add((int)ParameterSpecialTypes.TradingPartnerName, "Trading Partner Name");
            oAccountingNames.Add((int)ParameterSpecialTypes.UserItemId, "User Item ID - export");

            
            oMiscNames.Add((int)ParameterSpecialTypes.RowCount, "Total Row Count");
            oMiscNames.Add((int)ParameterSpecialTypes.Item, "Item Loop Index");
            oMiscNames.Add((int)ParameterSpecialTypes.Transaction, "Transaction Index");
            oMiscNames.Add((int)ParameterSpecialTypes.Package, "Pack Index");
            oMiscNames.Add((int)ParameterSpecialTypes.PackageCount, "Pack Count");
            oMiscNames.Add((int)ParameterSpecialTypes.Order, "Order Index");
            oMiscNames.Add((int)ParameterSpecialTypes.OrderCount, "Order Count");
            oMiscNames.Add((int)ParameterSpecialTypes.Load, "Tare Index");
            oMiscNames.Add((int)ParameterSpecialTypes.LoadCount, "Tare Count");
            // Trading Partner Name is in both groups. The union keeps the accounting entry because
            // accounting is copied first and duplicates are skipped.
            oMiscNames.Add((int)ParameterSpecialTypes.TradingPartnerName, "Trading Partner Name");
            oMiscNames.Add((int)ParameterSpecialTypes.RowIndex, "Row Index - File");
            oMiscNames.Add((int)ParameterSpecialTypes.RowIndexTxn, "Row Index - Transaction");
            oMiscNames.Add((int)ParameterSpecialTypes.RowCountParam, "Row Count - File");
            oMiscNames.Add((int)ParameterSpecialTypes.RowCountTxn, "Row Count - Transaction");
            oMiscNames.Add((int)ParameterSpecialTypes.ParentIndex, "Parent Index - File");
            oMiscNames.Add((int)ParameterSpecialTypes.ParentIndexTxn, "Parent Index - Transaction");
            oMiscNames.Add((int)ParameterSpecialTypes.UCCName, "UCC-128");
            oMiscNames.Add((int)ParameterSpecialTypes.CompanyName, "Company Name");
            oMiscNames.Add((int)ParameterSpecialTypes.CustomerID, "Customer ID");
            oMiscNames.Add((int)ParameterSpecialTypes.TradingPartnerID, "Trading Partner ID");
            oMiscNames.Add((int)ParameterSpecialTypes.DocumentIDParam, "Unique Document ID");
            oMiscNames.Add((int)ParameterSpecialTypes.TransactionIdParam, "Integrated Transaction ID");
            oMiscNames.Add((int)ParameterSpecialTypes.InternalCompanyParam, "Internal Company ID");
            oMiscNames.Add((int)ParameterSpecialTypes.OrderIndexTxn, "Txn Order Index");
            oMiscNames.Add((int)ParameterSpecialTypes.TareIndexTxn, "Txn Tare Index");
            oMiscNames.Add((int)ParameterSpecialTypes.PackIndexTxn, "Txn Pack Index");
            oMiscNames.Add((int)ParameterSpecialTypes.ItemIndexTxn, "Txn Item Index");
            foreach (int eKey in oAccountingNames.Keys)
            {
                oAllNames.Add(eKey, oAccountingNames[eKey]);
            }
            foreach (int eKey in oMiscNames.Keys)
            {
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
            if (!oAccountingNames.TryGetValue((int?)type, out string eParamName))
                return string.Empty;
            return "[I:" + eParamName + "]";
        }

        public string GeFormattedMiscParamName(ParameterSpecialTypes type)
        {
            if (!oMiscNames.TryGetValue((int?)type, out string eParamName))
                return string.Empty;
            return "[I:" + eParamName + "]";
        }

        public string GetFormattedParamName(ParameterSpecialTypes type)
        {

            if (!oAllNames.TryGetValue((int?)type, out string eParamName))
                return string.Empty;
            return "[I:" + eParamName + "]";
        }
    }
}
