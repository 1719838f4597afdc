using System;
using System.Data;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using Dalsanix.Salesforce.Tools.SFPartner;
using Dalsanix.salesforceExtensions;

namespace Dalsanix.Salesforce.Tools
{
    /// <summary>
    /// How the batches of a Bulk API job are run.
    /// </summary>
    public enum ConcurrencyMode
    {
        Parallel,
        Serial
    }

    /// <summary>
    /// Downloads query results through the partner API (GetDataTable) or the Bulk API
    /// (ExecuteBlockingQuery).
    /// </summary>
    public static class SForceServiceExtensionMethods
    {
        /// <summary>
        /// Runs the query and every queryMore after it into a table shaped by the table info; each
        /// value is converted to its column's type and a nil value becomes DBNull.
        /// </summary>
        public static DataTable GetDataTable(this SforceService service, string soql, SFTableInfo tableInfo)
        {
            DataTable table = tableInfo.GenerateEmptyDataTable();
            QueryResult result = service.query(soql);
            while (true)
            {
                if (result.records != null)
                {
                    foreach (sObject record in result.records)
                    {
                        DataRow row = table.NewRow();
                        foreach (XmlElement element in record.Any)
                        {
                            DataColumn column = table.Columns[element.LocalName];
                            bool isNil = element.GetAttribute("nil", XmlSchema.InstanceNamespace) == "true";
                            row[column] = isNil ? DBNull.Value : ToColumnValue(element.InnerText, column.DataType);
                        }
                        table.Rows.Add(row);
                    }
                }
                if (result.done)
                {
                    return table;
                }
                result = service.queryMore(result.queryLocator);
            }
        }

        private static object ToColumnValue(string text, Type type)
        {
            if (type == typeof(byte[]))
            {
                return Convert.FromBase64String(text);
            }
            if (type == typeof(decimal))
            {
                return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            // Datetimes come as UTC (...Z) and are kept as local time, like the web reference did.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public static void ExecuteBlockingQuery(this ISalesForceConnection connection, string sObject, ConcurrencyMode mode, string soql, int pollMilliseconds, string csvFile)
        {
            throw new NotImplementedException();
        }
    }
}
