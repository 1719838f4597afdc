using System.Linq;

namespace Dalsanix.Salesforce.SSISDownload
{
    /// <summary>
    /// Exceptions to ignore and data rows to update when an error is returned from SalesForce.
    /// </summary>
    public class ExceptionParameter
    {
        /// <summary>
        /// The Force* fields hold column names, not flags; per the property docs, the row's value
        /// in those columns picks the API for that exception row.
        /// </summary>
        private string _tableName ;
        private string _columnName;
        private bool _allowException;
        private bool _defaultStatus;
        private string _objectColumnName;
        private string _forceBulk;
        private string _forceStandard;

        /// <summary>
        /// The table in Sql to update based on error returns.
        /// </summary>
        /// <value>The tablename in Sql.</value>
        public string ExceptionTableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }

        /// <summary>
        /// The Status field to update by setting it to 1 when an error occurs.
        /// </summary>
        /// <value>The Status column name.</value>
        public string ExceptionColumnName
        {
            get { return _columnName; }
            set { _columnName = value; }
        }

        /// <summary>
        /// Determines whether [Error on Failure].
        /// </summary>
        /// <value><c>true</c> if [allow exceptions]; otherwise, <c>false</c>.</value>
        public bool AllowExceptions
        {
            get { return _allowException; }
            set { _allowException = value; }
        }

        /// <summary>
        /// Gets or sets the default status.
        /// </summary>
        /// <value>The default status.</value>
        public bool DefaultStatus
        {
            get { return _defaultStatus; }
            set { _defaultStatus = value; }
        }

        /// <summary>
        /// Gets or sets the name of the object column, should be the source (SF) table column name.
        /// </summary>
        /// <value>The name of the object column.</value>
        public string ObjectColumnName
        {
            get { return _objectColumnName; }
            set { _objectColumnName = value; }
        }

        /// <summary>
        /// Gets or sets the name of the force bulk column to determine wether or not to use the bulk API for an exception row
        /// </summary>
        /// <value>The name of the force bulk column.</value>
        public string ForceBulkColumnName
        {
            get { return _forceBulk; }
            set { _forceBulk = value; }
        }

        /// <summary>
        /// Gets or sets the name of the Force Standard API column used to determine wether or not an exception should be handled by the Standard API
        /// </summary>
        /// <value>The name of the force standard column.</value>
        public string ForceStandardColumnName
        {
            get { return _forceStandard; }
            set { _forceStandard = value; }
        }

        /// <summary>
        /// Leaves every name null and both flags false, so callers must set the properties before
        /// use.
        /// </summary>
        public ExceptionParameter()
        {
        }

        /// <summary>
        /// forceBulk and forceStandard are column names, not switches, and are stored exactly as
        /// passed, without checks.
        /// </summary>
        public ExceptionParameter(string tableName, string columnName, bool allowException, bool defaultStatus, string objectColumnName, string forceBulk, string forceStandard)
        {
            ExceptionTableName = tableName;
            ExceptionColumnName = columnName;
            AllowExceptions = allowException;
            DefaultStatus = defaultStatus;
            ObjectColumnName = objectColumnName;
            ForceBulkColumnName = forceBulk;
            ForceStandardColumnName = forceStandard;
        }
    }
}
