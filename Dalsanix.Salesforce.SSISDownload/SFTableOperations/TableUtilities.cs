/*
 * Reads column names of a destination table from the SQL Server catalog, using an open connection
 * the caller supplies. Both public methods run a parameterized query through ReadColumnNames,
 * which collects the first column of each row as a string. TableReplicator uses the results to
 * register decimal columns with CSVDataReaderAdapter and to map CSV headers onto the table's own
 * spelling.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Dalsanix.Salesforce.SSISDownload.SFTableOperations
{
    /// <summary>
    /// Reads a destination table's columns from sys.columns.
    /// </summary>
    public static class TableUtilities
    {
        /// <summary>
        /// The names of the table's decimal columns.
        /// </summary>
        public static List<string> GetDBDecimals(string tableName, SqlConnection connection)
        {
            // object_id of a name that does not exist is NULL, so the result is an empty list.
            // Only the type named decimal matches, so numeric columns are not included.
            return ReadColumnNames("select c.name from sys.columns c inner join sys.types t on c.user_type_id = t.user_type_id"
                + " where c.object_id = object_id(@tableName) and t.name = @typeName", tableName, "decimal", connection);
        }

        /// <summary>
        /// Maps each column's name in upper case to its name as the table has it.
        /// </summary>
        public static Dictionary<string, string> GetDBCasedNames(string tableName, SqlConnection connection)
        {
            Dictionary<string, string> names = new Dictionary<string, string>();
            foreach (string name in ReadColumnNames("select name from sys.columns where object_id = object_id(@tableName)", tableName, null, connection))
            {
                // Names that differ only by case share one key, and the last one read wins.
                names[name.ToUpper()] = name;
            }
            return names;
        }

        private static List<string> ReadColumnNames(string query, string tableName, string typeName, SqlConnection connection)
        {
            List<string> names = new List<string>();
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.Parameters.AddWithValue("@tableName", tableName);
                // A null type name adds no @typeName parameter, which suits the query that has no
                // such placeholder.
                if (typeName != null)
                {
                    cmd.Parameters.AddWithValue("@typeName", typeName);
                }
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        names.Add(reader.GetString(0));
                    }
                }
            }
            return names;
        }
    }
}
