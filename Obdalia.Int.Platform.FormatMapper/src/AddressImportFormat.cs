/*
 * Recalculates every configured address each time the current transaction is changed through
 * either callback, after the base class has handled the new index. For each address, all seven
 * line values are filled from the calculations stored at that line's parameter index. Only after
 * all seven are set is ConvertToParameters called on that address.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    ///     Address Import Format
    /// </summary>
    public class AddressImportFormat : Format
    {
        /// <summary>
        /// </summary>
        /// <param name="Owner"></param>
        public AddressImportFormat(Formats Owner) : base(Owner)
        {
        }

        private void MapAddress()
        {
            for (var j = 0; j < Addresses.Count; j++)
            {
                Addresses.Address[j].Value[Address.ADDR_LINE1] = GetStrCalcResults(Addresses.Address[j].ParamIndex[Address.ADDR_LINE1]);
                Addresses.Address[j].Value[Address.ADDR_LINE2] = GetStrCalcResults(Addresses.Address[j].ParamIndex[Address.ADDR_LINE2]);
                Addresses.Address[j].Value[Address.ADDR_LINE3] = GetStrCalcResults(Addresses.Address[j].ParamIndex[Address.ADDR_LINE3]);
                Addresses.Address[j].Value[Address.ADDR_LINE4] = GetStrCalcResults(Addresses.Address[j].ParamIndex[Address.ADDR_LINE4]);
                Addresses.Address[j].Value[Address.ADDR_LINE5] = GetStrCalcResults(Addresses.Address[j].ParamIndex[Address.ADDR_LINE5]);
                Addresses.Address[j].Value[Address.ADDR_LINE6] = GetStrCalcResults(Addresses.Address[j].ParamIndex[Address.ADDR_LINE6]);
                Addresses.Address[j].Value[Address.ADDR_LINE7] = GetStrCalcResults(Addresses.Address[j].ParamIndex[Address.ADDR_LINE7]);
                // Runs only once all seven lines of address j hold their new values.
                Addresses.Address[j].ConvertToParameters();
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="iIndex"></param>
        internal override void SetTransactionIndex_CB(int iIndex)
        {
            // The base call comes first, so the addresses are recalculated for the index the base
            // class has just processed.
            base.SetTransactionIndex_CB(iIndex);
            MapAddress();
        }

        /// <summary>
        /// </summary>
        /// <param name="iIndex"></param>
        internal override void SetTransactionIndex_RB(int iIndex)
        {
            // Same order as the CB callback: base handling first, then the address recalculation.
            base.SetTransactionIndex_RB(iIndex);
            MapAddress();
        }
    }
}
