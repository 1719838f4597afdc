using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dalsanix.Salesforce.SSISDownload.SFTableOperations
{
    /// <summary>
    /// An object for managing indexes on a table.  Used for both the creation in the destination and creation on staging table for update.
    /// </summary>
    public class Index
    {
        private string _indexName;
        private string _tableName;
        private bool _isUnique;
        private string _clustered;
        private SortedList<int, string> _columns;
        private List<string> _includedColumns;
        private string _partitionColumn;
        private List<string> _relationalIndexOptions;
        private string _dataSpaceName;

        /// <summary>
        /// Initializes a new instance of the <see cref="Index"/> class.
        /// </summary>
        public Index()
        {
            // Empty strings rather than null let CreateIndexQuery test Length directly. Setting
            // DataSpaceName or PartitionColumn to null afterwards makes that call throw.
            _indexName = string.Empty;
            _tableName = string.Empty;
            _isUnique = false;
            _clustered = "NONCLUSTERED";
            _columns = new SortedList<int, string>();
            _includedColumns = new List<string>();
            _partitionColumn = string.Empty;
            _relationalIndexOptions = new List<string>();
            _dataSpaceName = string.Empty;
        }

        /// <summary>
        /// Gets or sets the name of the index.
        /// </summary>
        /// <value>The name of the index.</value>
        public string IndexName
        {
            get
            {
                return _indexName;
            }
            set
            {
                _indexName = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>The name of the table.</value>
        public string TableName
        {
            get
            {
                return _tableName;
            }
            set
            {
                _tableName = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is unique.
        /// </summary>
        /// <value><c>true</c> if this instance is unique; otherwise, <c>false</c>.</value>
        public bool IsUnique
        {
            get
            {
                return _isUnique;
            }
            set
            {
                _isUnique = value;
            }
        }

        /// <summary>
        /// Gets or sets the clustering keyword of this <see cref="Index"/>.
        /// </summary>
        /// <value>CLUSTERED or NONCLUSTERED.</value>
        public string Clustered
        {
            get
            {
                return _clustered;
            }
            set
            {
                _clustered = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the data space.
        /// </summary>
        /// <value>The name of the data space.</value>
        public string DataSpaceName
        {
            get
            {
                return _dataSpaceName;
            }
            set
            {
                _dataSpaceName = value;
            }
        }

        /// <summary>
        /// Gets or sets the partition column.
        /// </summary>
        /// <value>The partition column.</value>
        public string PartitionColumn
        {
            get
            {
                return _partitionColumn;
            }
            set
            {
                _partitionColumn = value;
            }
        }

        /// <summary>
        /// Gets the relational index options.
        /// </summary>
        /// <value>The relational index options.</value>
        public List<string> RelationalIndexOptions
        {
            // This returns the live list, so callers can append options directly alongside
            // SetRelationalIndexOptions.
            get
            {
                return _relationalIndexOptions;
            }
        }

        /// <summary>
        /// Gets the included columns.
        /// </summary>
        /// <value>The included columns.</value>
        public List<string> IncludedColumns
        {
            get
            {
                return _includedColumns;
            }
        }

        /// <summary>
        /// Gets the columns.
        /// </summary>
        /// <value>The columns.</value>
        public List<string> Columns
        {
            get
            {
                // This returns a copy ordered by key ordinal, so changes to it do not reach the
                // index.
                return new List<string>(_columns.Values);
            }
        }
        #region Methods

        /// <summary>
        /// Adds a column.
        /// </summary>
        /// <param name="key_ordinal">The key_ordinal.</param>
        /// <param name="column_name">Name of the column.</param>
        /// <param name="is_descending_key">if set to <c>true</c> [is_descending_key].</param>
        public void AddColumn(int key_ordinal, string column_name, bool is_descending_key)
        {
            // SortedList.Add throws on a duplicate key_ordinal. Column order follows the ordinal,
            // not call order: AddColumn(2,"B",false) then AddColumn(1,"A",true) gives "A DESC, B
            // ASC".
            if (is_descending_key)
            {
                _columns.Add(key_ordinal, column_name + " DESC");
            }
            else
            {
                _columns.Add(key_ordinal, column_name + " ASC");
            }
        }

        /// <summary>
        /// Adds the included column.
        /// </summary>
        /// <param name="column_name">Name of the column.</param>
        public void AddIncludedColumn(string column_name)
        {
            _includedColumns.Add(column_name);
        }

        /// <summary>
        /// Sets the relational index options.
        /// </summary>
        /// <param name="ignore_dup_key">if set to <c>true</c> [ignore_dup_key].</param>
        /// <param name="fill_factor">The fill_factor.</param>
        /// <param name="is_padded">if set to <c>true</c> [is_padded].</param>
        /// <param name="all_row_locks">if set to <c>true</c> [all_row_locks].</param>
        /// <param name="all_page_locks">if set to <c>true</c> [all_page_locks].</param>
        /// <param name="compressionOption">The compression option.</param>
        public void SetRelationalIndexOptions(bool ignore_dup_key, int fill_factor, bool is_padded, bool all_row_locks, bool all_page_locks, DataCompression compressionOption)
        {
            // Options are appended, never replaced, so calling this twice repeats them. Only
            // non-default settings are written: a fill factor of 0 and row and page locks on emit
            // nothing.
            if (ignore_dup_key)
            {
                _relationalIndexOptions.Add("IGNORE_DUP_KEY = ON");
            }
            if (fill_factor != 0)
            {
                _relationalIndexOptions.Add("FILLFACTOR = " + fill_factor.ToString());
            }
            if (is_padded)
            {
                _relationalIndexOptions.Add("PAD_INDEX = ON");
            }
            if (!all_page_locks)
            {
                _relationalIndexOptions.Add("ALLOW_PAGE_LOCKS = OFF");
            }
            if (!all_row_locks)
            {
                _relationalIndexOptions.Add("ALLOW_ROW_LOCKS = OFF");
            }
            if (compressionOption != DataCompression.None)
            {
                // The enum member name is written verbatim as the compression keyword.
                _relationalIndexOptions.Add("DATA_COMPRESSION = " + compressionOption.ToString());
            }
        }

        /// <summary>
        /// Creates the index query.
        /// </summary>
        /// <returns></returns>
        public string CreateIndexQuery()
        {
            // Example: a unique clustered index IX on dbo.T with key Id and fill factor 90 gives
            // "CREATE UNIQUE CLUSTERED INDEX [IX]", "ON dbo.T (Id ASC) ", "WITH ( FILLFACTOR = 90
            // )".
            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE ");
            if (_isUnique)
            {
                sb.Append("UNIQUE ");
            }
            sb.AppendLine(_clustered + " INDEX [" + _indexName + "]");
            // The table name goes in unbracketed, so the caller supplies any quoting. At least one
            // key column must have been added.
            sb.AppendLine("ON " + _tableName + " (" + ListToString(_columns) + ") ");
            if (_includedColumns.Count != 0)
            {
                sb.AppendLine("INCLUDE (" + ListToString(_includedColumns) + ") ");
            }
            if (_relationalIndexOptions.Count != 0)
            {
                sb.AppendLine("WITH ( " + ListToString(_relationalIndexOptions) + " )");
            }
            // The partition column is only used together with a data space. Without a data space
            // no ON clause is written.
            if (_dataSpaceName.Length != 0)
            {
                if (_partitionColumn.Length != 0)
                {
                    sb.AppendLine("ON [" + this._dataSpaceName + "]([" + this._partitionColumn + "])");
                }
                else
                {
                    sb.AppendLine("ON [" + this._dataSpaceName + "]");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts a list of strings to a single string list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <returns>comma delimited string</returns>
        private string ListToString(List<string> list)
        {
            StringBuilder sb = new StringBuilder();

            foreach (string item in list)
            {
                sb.Append(", " + item);
            }
            // This strips the leading ", ": ["a","b"] builds ", a, b" and returns "a, b". An empty
            // list returns an empty string.
            return sb.ToString().Length == 0 ? string.Empty : sb.ToString().Substring(2, sb.ToString().Length - 2);
        }

        /// <summary>
        /// Converts a list of key value pairs to a single string list.
        /// </summary>
        /// <param name="list">The list of key/values.</param>
        /// <returns>comma delimited string</returns>
        private string ListToString(SortedList<int, string> list)
        {
            StringBuilder sb = new StringBuilder();

            foreach (string item in list.Values)
            {
                sb.Append(", " + item);
            }
            return sb.ToString().Length == 0 ? string.Empty : sb.ToString().Substring(2, sb.ToString().Length - 2);
        }

        #endregion Methods
    }
}
