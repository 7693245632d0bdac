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

        /// <summary>
        /// This fills only the seven slots set by the reader, from the current transaction, then
        /// turns them into parameters. It must run after the transaction index changes.
        /// </summary>
        private void MapAddress()
        {
            for (var j = 0; j < Addresses.Count; j++)
            {
                Addresses.Address[j].Value[9] = GetStrCalcResults(Addresses.Address[j].ParamIndex[9]);
                Addresses.Address[j].Value[10] = GetStrCalcResults(Addresses.Address[j].ParamIndex[10]);
                Addresses.Address[j].Value[11] = GetStrCalcResults(Addresses.Address[j].ParamIndex[11]);
                Addresses.Address[j].Value[12] = GetStrCalcResults(Addresses.Address[j].ParamIndex[12]);
                Addresses.Address[j].Value[13] = GetStrCalcResults(Addresses.Address[j].ParamIndex[13]);
                Addresses.Address[j].Value[17] = GetStrCalcResults(Addresses.Address[j].ParamIndex[17]);
                Addresses.Address[j].Value[18] = GetStrCalcResults(Addresses.Address[j].ParamIndex[18]);
                Addresses.Address[j].ConvertToParameters();
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="iIndex"></param>
        internal override void SetTransactionIndex_CB(int iIndex)
        {
            // The base call selects the transaction first, so the address values computed next
            // come from that record.
            base.SetTransactionIndex_CB(iIndex);
            MapAddress();
        }

        /// <summary>
        /// </summary>
        /// <param name="iIndex"></param>
        internal override void SetTransactionIndex_RB(int iIndex)
        {
            base.SetTransactionIndex_RB(iIndex);
            MapAddress();
        }
    }
}
