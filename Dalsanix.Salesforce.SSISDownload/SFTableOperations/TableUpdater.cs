/*
 * Brings rows changed in Salesforce since the last load into an SQL Server table that already
 * exists. Update reads the newest modified date stored there and asks Salesforce for rows modified
 * from 15 minutes before it. Those rows land in a staging table through either the standard API,
 * as an in-memory DataTable, or the Bulk API, as a CSV file streamed into SqlBulkCopy. It then
 * indexes the staging table on id, copies each listed column onto destination rows with the same
 * id, and drops the staging table unless the caller keeps it. All steps share one SqlConnection
 * and the staging table name from SFTableInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using Dalsanix.Salesforce.SSISDownload;
using System.IO;
using Dalsanix.Salesforce.Tools;
using System.Data.SqlClient;
using System.Data;
using Dalsanix.Salesforce.SSISDownload.Logging;
using Dalsanix.Salesforce.Tools.SFPartner;
using System.Data.SqlTypes;
using LumenWorks.Framework.IO.Csv;

namespace Dalsanix.Salesforce.SSISDownload.SFTableOperations
{
    /// <summary>
    /// TableUpdater is used to replicate a data from a SalesForce instance to a datastore.
    /// </summary>
    public static class TableUpdater
    {
        /// <summary>
        /// Applies the update changes to the TableInfo returned data.
        /// </summary>
        /// <param name="rp">The replication parameters.</param>
        /// <param name="keepStagingTable">if set to <c>true</c> [keep staging table].  This should only be used if you are planning on diffing the table.</param>
        /// <returns>empty if the table has never been loaded before</returns>
        public static string Update(ReplicationParameter rp, bool keepStagingTable)
        {
            //if the table doesn't have a modified date, we can't update it.
            if (!rp.SFTableInfo.HasModifiedDateField())
                return string.Empty;

            // The using block disposes the connection on every exit, including the early
            // empty-string returns below.
            using (SqlConnection Dest = new SqlConnection(rp.DestConnectionString))
            {
                Dest.Open();
                SqlCommand cmd = Dest.CreateCommand();
                //This will help us determine if the table has ever been loaded.
                cmd.CommandText = "select object_id from sys.objects where name = @name";
                cmd.Parameters.AddWithValue("@name", rp.SFTableInfo.TableName);
                // ExecuteScalar yields null when no row matches, and the lookup is by name only.
                object obj = cmd.ExecuteScalar();
                //if the object does not exist we can't replicate anything because the tableload.sql file didn't create the table.
                if (obj == null || obj is DBNull)
                    return string.Empty;

                string ModifiedDateFieldName = rp.SFTableInfo.GetModifiedDateField();
                cmd = Dest.CreateCommand();
                cmd.CommandText = string.Format("select max({0}) from [{1}]", ModifiedDateFieldName, rp.SFTableInfo.TableName);
                // MAX over the destination table gives DBNull when it has no rows, which also ends
                // the method with an empty string.
                obj = cmd.ExecuteScalar();
                //SalesForce only stores data for the last 30 days.
                DateTime dt = new DateTime(1970, 1, 1);
                // The latest stored value must be no older than 29 days before today's midnight.
                // Otherwise the window starts 15 minutes earlier, so a maximum of 08:30 fetches
                // from 08:15; rows fetched twice are simply written again by the id-based update.
                if (obj is DBNull || (DateTime)obj < DateTime.Today.AddDays(-29))
                    return string.Empty;
                else
                    dt = ((DateTime)obj).AddMinutes(-15);

                // The inner Format turns {{0}} into a literal {0}, which the outer Format fills
                // with the date as date, T, time, then UTC offset such as +01:00.
                string query = string.Format(string.Format("{0}where {1} >= {{0}}", rp.SFTableInfo.GenerateSelectAll(), ModifiedDateFieldName)
                                                        , dt.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));

                // This count is only sent to Salesforce on the Bulk API branch.
                string countquery = string.Format("Select COUNT() from {0} where {1} >= {2}", rp.SFTableInfo.TableName, ModifiedDateFieldName, dt.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));

                // The staging table is created here, before either load path runs.
                cmd.CommandText = rp.SFTableInfo.GenerateCreateUpdateStagingTable();
                cmd.ExecuteNonQuery();
                
                DateTime start = DateTime.Now;
                int rows = 0;

                if (!rp.UseBulkAPI)
                {
                    rows = UseStandardAPI(rp, Dest, cmd, query, start);

                }
                else
                { 
                    // Verify the query is within tolerance
                    QueryResult countResult = rp.SalesForceConnection.SalesForceService.query(countquery);    
                    int rowcount = 0;                
                    if (countResult.size > 0)
                    {
                        rowcount = countResult.size;
                    }
                    // Only a count strictly above BulkRowCutoff uses the Bulk API; an equal count
                    // stays on the standard API.
                    if (rowcount > rp.BulkRowCutoff)
                    {
                        rows = UseBulkAPI(rp, Dest, cmd, query, start);
                        
                    }
                    else
                    {
                        //Force Standard like we normally do
                        rows = UseStandardAPI(rp, Dest, cmd, query, start);
                        
                    }
                }
                string UpdateTable = rp.SFTableInfo.GetStagingUpdateTableName();
                bool needsComma = false;
                StringBuilder UpdateCmd = new StringBuilder();
                
                UpdateCmd.AppendLine(string.Format("Update [{0}]", rp.SFTableInfo.TableName));
                UpdateCmd.AppendLine(" SET ");
                // For columns Name and Amount this emits "Name = Staging.Name" and ",Amount =
                // Staging.Amount", with Staging being the update table name.
                foreach (string column in rp.SFTableInfo.ColumnNames)
                {
                    if (needsComma)
                        UpdateCmd.Append(",");
                    UpdateCmd.AppendLine(string.Format("{0} = {1}.{0}", column, UpdateTable));
                    needsComma = true;
                }
                UpdateCmd.AppendLine(" FROM " + UpdateTable);
                // Only destination rows whose id appears in the staging table change; staged ids
                // missing from the destination are not inserted by this statement.
                UpdateCmd.AppendLine(string.Format(" WHERE [{0}].id = {1}.id ", rp.SFTableInfo.TableName, UpdateTable));

                StringBuilder Drop = new StringBuilder();
                // The object_id guard keeps the drop from failing when the staging table is
                // absent.
                Drop.AppendLine(string.Format(" IF object_id('{0}') is not null", UpdateTable));
                Drop.AppendLine(" begin");
                Drop.AppendLine(string.Format(" Drop Table [{0}] ", UpdateTable));
                Drop.AppendLine(" end");
                start = DateTime.Now;
                SqlCommand cmdUpdate = Dest.CreateCommand();
                // A CommandTimeout of 0 lets the index build and the update run without a time
                // limit.
                cmdUpdate.CommandTimeout = 0;
                // The id index is built before the UPDATE, which joins on id.
                cmdUpdate.CommandText = rp.SFTableInfo.CreateIDIndexForUpdateTable();
                cmdUpdate.ExecuteNonQuery();
                cmdUpdate.CommandText = UpdateCmd.ToString();
                cmdUpdate.ExecuteNonQuery();
                if (!keepStagingTable)
                {
                    cmdUpdate.CommandText = Drop.ToString();
                    cmdUpdate.ExecuteNonQuery();
                }
                Logger.Log(FunctionType.UpdateCmd, rp.SFTableInfo.TableName, TableTaskType.Update, start, rows);
                // Returning the staging name lets a caller that kept the table diff against it;
                // rows is -1 in the log when the Bulk API path ran.
                return keepStagingTable ? UpdateTable : string.Empty;
            }
        }

        /// <summary>
        /// Fetches every matching row into one DataTable, recreates the staging table, and
        /// bulk-copies the rows by position-free table name; returns the real row count.
        /// </summary>
        private static int UseStandardAPI(ReplicationParameter rp, SqlConnection Dest, SqlCommand cmd, string query, DateTime start)
        {
            DataTable data = rp.SalesForceConnection.SalesForceService.GetDataTable(query, rp.SFTableInfo);
            Logger.Log(FunctionType.WebServiceGetTable, rp.SFTableInfo.TableName, TableTaskType.Update, start, data.Rows.Count);

            start = DateTime.Now;
            cmd.CommandText = rp.SFTableInfo.GenerateCreateUpdateStagingTable();
            cmd.ExecuteNonQuery();
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(Dest))
            {
                bulkCopy.DestinationTableName = rp.SFTableInfo.GetStagingUpdateTableName();
                // BulkCopyTimeout 0 removes the time limit for large copies.
                bulkCopy.BulkCopyTimeout = 0;
                bulkCopy.BatchSize = rp.BatchSize;
                bulkCopy.WriteToServer(data);
            }
            return data.Rows.Count;
        }

        /// <summary>
        /// Downloads the query result to a CSV under BulkPath, streams it into the staging table,
        /// then deletes the file; always returns -1 because rows are not counted.
        /// </summary>
        private static int UseBulkAPI(ReplicationParameter rp, SqlConnection Dest, SqlCommand cmd, string query, DateTime start)
        {
                // BulkPath is prefixed as is, so it needs its own trailing separator; for table
                // Account the name ends in Account_Update.csv.
                string fileName = string.Format("{0}{1}_Update.csv", rp.BulkPath, rp.SFTableInfo.TableName);
                // A leftover file from an earlier run is removed before the download writes the
                // new one.
                if (File.Exists(fileName))
                    File.Delete(fileName);
                rp.SalesForceConnection.ExecuteBlockingQuery(rp.SFTableInfo.TableName, ConcurrencyMode.Parallel, query, 30000, fileName);
                Logger.Log(FunctionType.DownloadData, rp.SFTableInfo.TableName, TableTaskType.Update, start, -1);
                // Get the records from the file and put it into the staging table.
                using (StreamReader sr = new StreamReader(fileName))
                {
                    Logger.Log(FunctionType.BulkQuery, rp.SFTableInfo.TableName, TableTaskType.Update, start, -1);
                    // When the first line is this sentinel text the staging table stays empty.
                    if (sr.ReadLine() != "Records not found for this query")
                    {
                        // Rewinding the stream and discarding the reader's buffer both are needed
                        // so CsvReader starts again at the header line rather than after it.
                        sr.BaseStream.Position = 0;
                        sr.DiscardBufferedData();
                        // The true argument tells CsvReader the first line holds column headers.
                        using (CsvReader sfData = new CsvReader(sr, true))
                        {
                            using (CSVDataReaderAdapter csvData = new CSVDataReaderAdapter(sfData))
                            {
                                if (Dest.State != ConnectionState.Open)
                                {
                                    Dest.Open();
                                }
                                string stagingTableName = rp.SFTableInfo.GetStagingUpdateTableName();
                                Dictionary<string, string> columns = TableUtilities.GetDBCasedNames(stagingTableName, Dest);
                                //Get the columns with Decimal data types
                                List<string> decimalList = TableUtilities.GetDBDecimals(rp.SFTableInfo.TableName, Dest);
                                // Decimal columns are looked up on the destination table, not the
                                // staging table, and registered so the adapter treats those CSV
                                // fields as decimals.
                                foreach (string col in decimalList)
                                {
                                    csvData.AddDecimalOveride(col);
                                }
                                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(Dest))
                                {
                                    for (int counter = 0; counter < csvData.FieldCount; counter++)
                                    {
                                        string columnName = csvData.GetName(counter);
                                        // Each CSV header is upper-cased to find the
                                        // database-cased staging column; a header with no matching
                                        // key makes the Dictionary indexer throw
                                        // KeyNotFoundException.
                                        bulkCopy.ColumnMappings.Add(columnName, columns[columnName.ToUpper()]);
                                    }

                                    //start populating the table.
                                    bulkCopy.DestinationTableName = string.Format("[{0}]", stagingTableName);
                                    bulkCopy.BatchSize = rp.BatchSize;
                                    bulkCopy.BulkCopyTimeout = 0;
                                    bulkCopy.WriteToServer(csvData);
                                    Logger.Log(FunctionType.BulkLoad, rp.SFTableInfo.TableName, TableTaskType.Update, start, -1);
                                }
                            }
                        }
                    }
                }
                // A failure to delete the CSV is swallowed, so the file may remain until the next
                // run deletes it.
                try
                {
                    File.Delete(fileName);
                }
                catch
                {
                }
                return -1;
        }
    }
}
