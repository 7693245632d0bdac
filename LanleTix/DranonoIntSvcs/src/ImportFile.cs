using System;
using System.Linq;
using Obdalia.Int.Pub.Common.DataObjects;
using dsoTransactionList = Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList.dsoTransactionList;

namespace LanleTix
{
    /// <summary>
    /// Determines <see cref="FileName"/> and <see cref="FileData"/> 
    /// </summary>
    internal class ImportFile
    {
        /// <summary>
        /// Stays 1 only until the constructor overwrites it with the company's configured size.
        /// </summary>
        private int _iBatchSize = 1;

        /// <summary>
        /// BSP Company Id for this import
        /// </summary>
        public int BspCompanyId { get; private set; }

        /// <summary>
        /// File name to be processed
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// All data from the file
        /// </summary>
        public string FileData { get; set; }

        /// <summary>
        /// True if the company data should be batched per company configuration
        /// otherwise false
        /// </summary>
        public bool BatchingEnabled { get; private set; }

        /// <summary>
        /// The number of import batches to attempt to process
        /// </summary>
        public int BatchSize
        {
            // With batching off, this returns Int32.MaxValue so no count-based limit is ever
            // reached. The company's stored size is kept but ignored.
            get { return BatchingEnabled ? _iBatchSize : Int32.MaxValue; }
            private set { _iBatchSize = value; }
        }

        /// <summary>
        /// Instantiates a new import file with the batching settings of the company
        /// </summary>
        /// <param name="company"><see cref="dsoTransactionList.droBspCompanys"/></param>
        public ImportFile(dsoTransactionList.droBspCompanys company)
        {
            // All three values are copied once at construction. Later changes to the company row
            // are not reflected here.
            BspCompanyId = company.BspCompanyID;
            BatchingEnabled = company.ImportFlatFileBatchingEnabled;
            BatchSize = company.ImportFlatFileBatchSize;
        }
    }
}
