using Dalsanix.Salesforce.Tools;
using Dalsanix.salesforceExtensions;

namespace Dalsanix.Salesforce.SSISDownload
{
    /// <summary>
    /// What one update, refresh or full copy of a Salesforce object into a SQL Server table needs.
    /// </summary>
    public class ReplicationParameter
    {
        private string _destConnectionString;
        private SFTableInfo _sfTableInfo;
        private ISalesForceConnection _salesForceConnection;
        private bool _useBulkAPI;
        private int _bulkRowCutoff;
        private string _bulkPath;
        private int _batchSize;

        /// <summary>
        /// The connection string of the destination SQL Server database.
        /// </summary>
        public string DestConnectionString
        {
            get { return _destConnectionString; }
            set { _destConnectionString = value; }
        }

        /// <summary>
        /// The described object; its TableName is the destination table.
        /// </summary>
        public SFTableInfo SFTableInfo
        {
            get { return _sfTableInfo; }
            set { _sfTableInfo = value; }
        }

        /// <summary>
        /// The logged-in Salesforce connection.
        /// </summary>
        public ISalesForceConnection SalesForceConnection
        {
            get { return _salesForceConnection; }
            set { _salesForceConnection = value; }
        }

        /// <summary>
        /// Whether the Bulk API may be used once the record count reaches BulkRowCutoff.
        /// </summary>
        public bool UseBulkAPI
        {
            get { return _useBulkAPI; }
            set { _useBulkAPI = value; }
        }

        /// <summary>
        /// The record count from which the Bulk API is used.
        /// </summary>
        public int BulkRowCutoff
        {
            get { return _bulkRowCutoff; }
            set { _bulkRowCutoff = value; }
        }

        /// <summary>
        /// The folder for the Bulk API's CSV files, ending with a path separator.
        /// </summary>
        public string BulkPath
        {
            get { return _bulkPath; }
            set { _bulkPath = value; }
        }

        /// <summary>
        /// The SqlBulkCopy batch size; 0 sends all rows in one batch.
        /// </summary>
        public int BatchSize
        {
            get { return _batchSize; }
            set { _batchSize = value; }
        }
    }
}
