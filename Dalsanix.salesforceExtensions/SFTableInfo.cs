/*
 * Turns one object's describe result into SQL Server staging-table scripts, an empty DataTable and
 * a select list. SFTableInfo.Init wraps each Field in an SFFieldInfo keyed by name and keeps the
 * names sorted. Every generator walks that sorted list, so column order matches across scripts,
 * queries and DataTables. SFFieldInfo picks each column's SQL type and size through
 * SFTypeConverter. Its comparison methods reuse the same create-table text, so a check against an
 * existing column agrees with what would be created. Init must run first; until then the list is
 * empty and the script methods return empty strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dalsanix.Salesforce.Tools.SFPartner;
using Dalsanix.salesforceExtensions;

namespace Dalsanix.salesforceExtensions
{
    public class SFFieldInfo
    {
        public fieldType Type { get; private set; }
        public int MaxLength { get; private set; }
        public int NumericScale { get; private set; }
        public int NumericPrecision { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Kept only for restrictedPicklist and picklistValues, which are read when sizing a text
        /// column.
        /// </summary>
        private readonly Field m_BaseField;

        public SFFieldInfo(Field baseField) {
            Type = baseField.type;
            MaxLength = baseField.length;
            NumericScale = baseField.scale;
            NumericPrecision = baseField.precision;
            Name = baseField.name;
            m_BaseField = baseField;
        }

        /// <summary>
        /// Builds one column line as "[Name] \tType(size)", e.g. currency with precision 18 and
        /// scale 2 gives "[Amount] \tDecimal(18,2)" and a string of length 80 gives "[Name]
        /// \tNVarChar(80)".
        /// </summary>
        public string GetSqlServerCreateTableString() {
            string suffix;
            SqlDbType sqlType = SFTypeConverter.ConvertToSqlDBType(Type);
            // The enum name, such as "NVarChar", is written as the SQL type; IsSameType and
            // IsCompatibleType compare a reported type name against this same text.
            string dataType = sqlType.ToString();
            switch (sqlType) {
                case SqlDbType.Bit:
                case SqlDbType.DateTime:
                case SqlDbType.Float:
                case SqlDbType.Int:
                case SqlDbType.Text:
                case SqlDbType.TinyInt:
                    suffix = "";
                    break;
                case SqlDbType.Decimal:
                    suffix = String.Format("({0},{1})", NumericPrecision, NumericScale);
                    break;
                case SqlDbType.VarBinary:
                    suffix = "(max)";
                    break;
                default:
                    // Time fields map to NVarChar and always get a width of 40, whatever length
                    // the field reports.
                    if (Type == fieldType.time ) {
                        suffix = "(40)";
                    }
                    else {
                        // Lengths above 512 switch to max, so a field of length 1000 becomes
                        // NVarChar(max).
                        if (MaxLength > 512) {
                            suffix = "(max)";
                        }
                        else {
                            // A restricted picklist is widened to its longest allowed value:
                            // length 40 with a longest value of 55 gives (55), while a list with
                            // no values falls back to (255).
                            if (m_BaseField.restrictedPicklist) {
                                int longestValue = 0;
                                if (m_BaseField.picklistValues != null && m_BaseField.picklistValues.Length > 0) {
                                    foreach (PicklistEntry entry in m_BaseField.picklistValues) {
                                        if (entry.value.Length > longestValue) {
                                            longestValue = entry.value.Length;
                                        }
                                    }
                                    if (longestValue > MaxLength) {
                                        suffix = String.Format("({0})",longestValue);
                                    }
                                    else {
                                        suffix = String.Format("({0})", MaxLength);
                                    }
                                }
                                else {
                                    suffix = "(255)";
                                }
                            }
                            else {
                                suffix = String.Format("({0})", MaxLength);
                            }
                        }
                    }
                    break;
            }
            return String.Format("[{0}] \t{1}{2}", Name, dataType, suffix);
        }

        /// <summary>
        /// Exact match: the type name is compared case-insensitively with the enum name, so
        /// "nvarchar" matches NVarChar, and a maxLength of -1 stands for the (max) size the script
        /// writes.
        /// </summary>
        public bool IsSameType(string type,int maxLength,int numericScale,
            int numericPrecision) {
            SqlDbType sqlType = SFTypeConverter.ConvertToSqlDBType(Type);
            if (!type.Equals(sqlType.ToString(),StringComparison.OrdinalIgnoreCase))
                     return false;
            switch (sqlType) {
                case SqlDbType.Bit:
                case SqlDbType.DateTime:
                case SqlDbType.Float:
                case SqlDbType.Int:
                case SqlDbType.Text: 
                    return true;
                case SqlDbType.Decimal:
                    // Both precision and scale must match; a Decimal(18,2) column does not match a
                    // field of precision 18 and scale 0.
                    return (NumericPrecision == numericPrecision && NumericScale == numericScale);
                case SqlDbType.VarBinary:
                    return (maxLength == -1);
                case SqlDbType.Char:
                case SqlDbType.Image:
                default:
                    if (Type == fieldType.time ) {
                        return (maxLength == 40);
                    }
                    else {
                        if (MaxLength > 512) {
                            return (maxLength == -1);
                        }
                        else {
                            // A restricted picklist is created widened or at 255, so the
                            // created script gives the length to compare.
                            return GetSqlServerCreateTableString().EndsWith(String.Format("({0})", maxLength));
                        }
                    }
            }
        }

        /// <summary>
        /// Follows the same rules as IsSameType, except that the text branch also accepts an
        /// existing column at least as wide as the field.
        /// </summary>
        public bool IsCompatibleType(string type, int maxLength, int numericScale,
            int numericPrecision) {
            SqlDbType sqlType = SFTypeConverter.ConvertToSqlDBType(Type);
            if (!type.Equals(sqlType.ToString(), StringComparison.OrdinalIgnoreCase))
                return false;
            switch (sqlType) {
                case SqlDbType.Bit:
                case SqlDbType.DateTime:
                case SqlDbType.Float:
                case SqlDbType.Int:
                case SqlDbType.Text:
                    return true;
                case SqlDbType.Decimal:
                    return (NumericPrecision == numericPrecision && NumericScale == numericScale);
                case SqlDbType.VarBinary:
                    return (maxLength == -1);
                case SqlDbType.Char:
                case SqlDbType.Image:
                default:
                    if (Type == fieldType.time) {
                        return (maxLength == 40);
                    }
                    else {
                        if (MaxLength > 512) {
                            return (maxLength == -1);
                        }
                        else {
                            // A field of length 80 passes against 255 and fails against 50; the
                            // second clause accepts the width the script would create, such as
                            // (255) for a restricted picklist of length 40 with no values.
                            return (MaxLength <= maxLength) || GetSqlServerCreateTableString().EndsWith(String.Format("({0})", maxLength));
                        }
                    }
            }
        }
    }
    public class SFTableInfo
    {
        /// <summary>
        /// Keyed by exact field name with the default case-sensitive comparer; the indexer,
        /// GetColumnType and ContainsColumn all look names up here.
        /// </summary>
        private Dictionary<string, SFFieldInfo> m_Columns;
        public string TableName { get; private set; }
        /// <summary>
        /// The sorted list of names, which sets column order in every generated script, query and
        /// DataTable.
        /// </summary>
        public List<string> ColumnNames { get; private set; }
        public bool Replicateable { get; private set; }
        public bool Queryable { get; private set; }
        public bool Deletable { get; private set; }
        public bool Updateable { get; private set; }

        public SFFieldInfo this[string columnName] {
            get {
                if (m_Columns.ContainsKey(columnName)) {
                    return m_Columns[columnName];
                }
                throw new KeyNotFoundException(String.Format("Could not find key:{0} in the colleciton",columnName));
            }
        }

        public SFTableInfo() {
            TableName = String.Empty;
            ColumnNames = new List<string>();
            m_Columns = new Dictionary<string, SFFieldInfo>();
        }

        /// <summary>
        /// Nothing is cleared first, so a repeated field name or a second Init on the same instance
        /// makes Dictionary.Add throw ArgumentException; sorting happens once, after all names are
        /// added.
        /// </summary>
        public void Init(DescribeSObjectResult tableInfo) {
            foreach (Field field in tableInfo.fields) {
                m_Columns.Add(field.name, new SFFieldInfo(field));
                ColumnNames.Add(field.name);
            }
            ColumnNames.Sort();
            TableName = tableInfo.name;
            Replicateable = tableInfo.replicateable;
            Queryable = tableInfo.queryable;
            Deletable = tableInfo.deletable;
            Updateable = tableInfo.updateable;
        }
        /// <summary>
        /// Returns a drop-and-create script for staging_&lt;TableName&gt;, or an empty string when
        /// no columns have been loaded.
        /// </summary>
        public string GenerateCreateStagingTable() {
            if (ColumnNames.Count > 0) {
                return GetCreateTable(GetStagingTableName());
            }
            return string.Empty;
        }

        public string GenerateCreateUpdateStagingTable() {
            if (ColumnNames.Count > 0) {
                return GetCreateTable(GetStagingUpdateTableName());
            }
            return string.Empty;
        }

        /// <summary>
        /// Each column is typed through ConvertToType, so percent becomes double and currency
        /// becomes decimal; the table has no columns if Init has not run.
        /// </summary>
        public DataTable GenerateEmptyDataTable() {
            DataTable tempTable = new DataTable();
            foreach (string name in ColumnNames) {
                SFFieldInfo col = m_Columns[name];
                tempTable.Columns.Add(name, SFTypeConverter.ConvertToType(col.Type));
            }
            return tempTable;
        }

        /// <summary>
        /// For Account with columns Id and Name this yields "select \nId\n,Name\nFrom Account\n",
        /// with the comma leading each column after the first.
        /// </summary>
        public string GenerateSelectAll() {
            if (ColumnNames.Count > 0) {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("select ");
                bool needsComma = false;
                ColumnNames.ForEach(delegate(string column) {
                    if (needsComma)
                        sb.Append(",");
                    else {
                        needsComma = true;
                    }
                    sb.AppendLine(column);
                });
                sb.AppendLine(String.Format("From {0}",TableName));
                return sb.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// For TableName Account the three names are staging_Account, stagingupdate_Account and
        /// Account_temp.
        /// </summary>
        public string GetStagingTableName() 
        {
            return String.Format("staging_{0}",TableName);
        }

        public string GetStagingUpdateTableName() {
            return String.Format("stagingupdate_{0}", TableName);
        }

        /// <summary>
        /// An unknown name returns anyType instead of throwing, and the converter maps anyType to
        /// NVarChar and string.
        /// </summary>
        public fieldType GetColumnType(string columnName) {
            if (!m_Columns.ContainsKey(columnName))
                return fieldType.anyType;
            return m_Columns[columnName].Type;
        }

        public string GetTempTableName() {
            return String.Format("{0}_temp",TableName);
        }

        /// <summary>
        /// Drops any existing temp table, then creates one holding only an 18-character Id;
        /// CreateIDIndexForDeleteTable must run after this script.
        /// </summary>
        public string GenerateCreateTempTableForDelete() {
            string tempTableName = GetTempTableName();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format(" IF object_id('{0}') is not null",tempTableName));
            sb.AppendLine(" begin");
            sb.AppendLine(String.Format(" Drop Table {0}", tempTableName));
            sb.AppendLine(" end");
            sb.AppendLine(String.Format(" Create table {0} (", tempTableName));
            sb.AppendLine(" Id char(18) not null);");
            return sb.ToString();
        }

        public string CreateIDIndexForDeleteTable() {
            return String.Format("Create index ind_1 on {0}(id);", GetTempTableName());
        }

        /// <summary>
        /// Indexes the update staging table, so it must run after the
        /// GenerateCreateUpdateStagingTable script has created that table.
        /// </summary>
        public string CreateIDIndexForUpdateTable() {
            return String.Format("Create index ind_1 on {0}(id);", GetStagingUpdateTableName());
        }

        public bool HasModifiedDateField() {
            return ColumnNames.Contains("SystemModstamp") || ColumnNames.Contains("LastModifiedDate");
        }

        /// <summary>
        /// Tries CreatedDate, SystemModstamp and LoginTime in that order, then returns
        /// LastModifiedDate without checking that the column exists.
        /// </summary>
        public string GetCreatedDateField() {
            if (ColumnNames.Contains("CreatedDate"))
                return "CreatedDate";
            if (ColumnNames.Contains("SystemModstamp"))
                return "SystemModstamp";
            if (ColumnNames.Contains("LoginTime"))
                return "LoginTime";
            return "LastModifiedDate";
        }

        /// <summary>
        /// Prefers SystemModstamp over LastModifiedDate, and returns CreatedDate without checking
        /// that it exists; HasModifiedDateField tells callers whether this fallback was hit.
        /// </summary>
        public string GetModifiedDateField() {
            if (ColumnNames.Contains("SystemModstamp"))
                return "SystemModstamp";
            if (ColumnNames.Contains("LastModifiedDate"))
                return "LastModifiedDate";
            return "CreatedDate";
        }

        /// <summary>
        /// A missing name gives false; a present one is checked with IsCompatibleType, so a wider
        /// existing text column still counts.
        /// </summary>
        public bool ContainsColumn(string name,string type,int maxLength,int numericScale,int numericPrecision) {
            if (m_Columns.ContainsKey(name))
                return m_Columns[name].IsCompatibleType(type, maxLength, numericScale, numericPrecision);
            return false;
        }

        /// <summary>
        /// The object_id check lets the script run again over an existing table; output is a drop
        /// block, then "create table name (" with one column line per sorted name, commas leading
        /// from the second column on, then ")".
        /// </summary>
        private string GetCreateTable(string stagingTableName) {
            StringBuilder sb = new StringBuilder();
            bool needsComma = false;
            sb.AppendLine(String.Format(" IF object_id('{0}') is not null",stagingTableName));
            sb.AppendLine(" begin");
            sb.AppendLine(String.Format(" Drop Table {0}", stagingTableName));
            sb.AppendLine(" end");
            sb.AppendLine(String.Format(" create table {0} (", stagingTableName));
            foreach (string columnName in ColumnNames) {
                if (needsComma)
                    sb.Append(",");
                else {
                    needsComma = true;
                }
                SFFieldInfo fieldInfo = m_Columns[columnName];
                sb.AppendLine(fieldInfo.GetSqlServerCreateTableString());
            }
            sb.AppendLine(")");
            return sb.ToString();
        }
    }
}
