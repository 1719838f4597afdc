/*
 * Builds a full copy of one Salesforce object beside the live SQL Server table and then swaps it
 * in. First the staging table is created. Then the rows arrive one of two ways: as a partner-API
 * DataTable, or as a Bulk API CSV file that CSVDataReaderAdapter streams into SqlBulkCopy. If a
 * table with the live name exists, its indexes are copied while it still exists, then it is
 * dropped, and sp_rename gives the staging table its name. Every step runs in order on one open
 * connection and reuses one command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using LumenWorks.Framework.IO.Csv;
using Dalsanix.Salesforce.Tools;
using Dalsanix.Salesforce.Tools.SFPartner;
using Dalsanix.Salesforce.SSISDownload.Logging;

namespace Dalsanix.Salesforce.SSISDownload.SFTableOperations
{
    /// <summary>
    /// Copies a whole object into staging_X, carries the indexes of an existing table X over to it,
    /// then puts it in X's place.
    /// </summary>
    public static class TableReplicator
    {
        public static void Replicate(ReplicationParameter rp)
        {
            string tableName = rp.SFTableInfo.TableName;
            string stagingTableName = rp.SFTableInfo.GetStagingTableName();
            using (SqlConnection dest = new SqlConnection(rp.DestConnectionString))
            {
                dest.Open();
                SqlCommand cmd = dest.CreateCommand();
                // Zero means no time limit, and this same command object runs every later
                // statement, so they all inherit it.
                cmd.CommandTimeout = 0;
                cmd.CommandText = rp.SFTableInfo.GenerateCreateStagingTable();
                cmd.ExecuteNonQuery();

                // As in TableRefresher: the Bulk API only when it is allowed and the count reaches
                // the cutoff.
                int records = 0;
                if (rp.UseBulkAPI)
                {
                    // The count is fetched only when the Bulk API is allowed. Otherwise records
                    // stays 0 and the standard API is used.
                    QueryResult count = rp.SalesForceConnection.SalesForceService.query(String.Format("Select COUNT() FROM {0}", tableName));
                    records = count.size;
                }
                string query = rp.SFTableInfo.GenerateSelectAll();
                // With a cutoff of 1, a count of 5000 takes the Bulk API, while a count of 0 falls
                // back to the partner API.
                if (rp.UseBulkAPI && records >= rp.BulkRowCutoff)
                {
                    UseBulkAPI(rp, dest, query, stagingTableName);
                }
                else
                {
                    UseStandardAPI(rp, dest, query, stagingTableName);
                }

                // Matches an object of this name in any schema of the current database.
                // ExecuteScalar returns null when there is no row.
                cmd.CommandText = "select object_id from sys.objects where name = @tableName";
                cmd.Parameters.AddWithValue("@tableName", tableName);
                object result = cmd.ExecuteScalar();
                // Clearing is needed because the same command later calls sp_rename, which would
                // reject a leftover @tableName argument.
                cmd.Parameters.Clear();
                if (result != null && !(result is DBNull))
                {
                    // Runs before the drop, while the old table and its indexes can still be read.
                    IndexesReplicator.Replicate(dest, tableName, stagingTableName);
                    cmd.CommandText = String.Format("Drop Table [{0}]", tableName);
                    cmd.ExecuteNonQuery();
                }

                cmd.CommandText = "sp_rename";
                // This command is not reused after this point, so switching it to a
                // stored-procedure call only affects the rename.
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@objname", stagingTableName);
                cmd.Parameters.AddWithValue("@newname", tableName);
                cmd.ExecuteNonQuery();
            }
        }

        private static void UseStandardAPI(ReplicationParameter rp, SqlConnection dest, string query, string stagingTableName)
        {
            DateTime start = DateTime.Now;
            // The whole result, across every queryMore page, is held in memory before any row is
            // written.
            DataTable data = rp.SalesForceConnection.SalesForceService.GetDataTable(query, rp.SFTableInfo);
            Logger.Log(FunctionType.WebServiceGetTable, rp.SFTableInfo.TableName, TableTaskType.Replicate, start, data.Rows.Count);

            start = DateTime.Now;
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(dest))
            {
                bulkCopy.DestinationTableName = String.Format("[{0}]", stagingTableName);
                bulkCopy.BulkCopyTimeout = 0;
                bulkCopy.BatchSize = rp.BatchSize;
                bulkCopy.WriteToServer(data);
            }
            Logger.Log(FunctionType.BulkLoad, rp.SFTableInfo.TableName, TableTaskType.Replicate, start, data.Rows.Count);
        }

        private static void UseBulkAPI(ReplicationParameter rp, SqlConnection dest, string query, string stagingTableName)
        {
            DateTime start = DateTime.Now;
            // With BulkPath "out/" and object Account, the file is "out/Account_Replicate.csv".
            // BulkPath must therefore end with a separator.
            string fileName = String.Format("{0}{1}_Replicate.csv", rp.BulkPath, rp.SFTableInfo.TableName);
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            // The job's batches run in parallel mode, and the batch state is polled every 30000 ms
            // (30 seconds) until it is Completed or Failed.
            rp.SalesForceConnection.ExecuteBlockingQuery(rp.SFTableInfo.TableName, ConcurrencyMode.Parallel, query, 30000, fileName);
            Logger.Log(FunctionType.DownloadData, rp.SFTableInfo.TableName, TableTaskType.Replicate, start, -1);

            start = DateTime.Now;
            using (StreamReader sr = new StreamReader(fileName))
            {
                // Nothing to load when the query matched no record.
                if (sr.ReadLine() != "Records not found for this query")
                {
                    // The first line has already been read to check for the no-records text.
                    // Without DiscardBufferedData the StreamReader would keep serving buffered
                    // characters from that read, and CsvReader would miss the header.
                    sr.BaseStream.Position = 0;
                    sr.DiscardBufferedData();
                    using (CsvReader csvReader = new CsvReader(sr, true))
                    using (CSVDataReaderAdapter csvData = new CSVDataReaderAdapter(csvReader))
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(dest))
                    {
                        // The decimal columns are taken from the staging table's own schema and
                        // registered before WriteToServer, so GetValue parses them.
                        foreach (string column in TableUtilities.GetDBDecimals(stagingTableName, dest))
                        {
                            csvData.AddDecimalOveride(column);
                        }
                        Dictionary<string, string> columns = TableUtilities.GetDBCasedNames(stagingTableName, dest);
                        for (int i = 0; i < csvData.FieldCount; i++)
                        {
                            // A CSV header "name__c" is upper-cased to "NAME__C" and looked up,
                            // which maps it to "Name__c" as the table spells it. A header with no
                            // matching column throws KeyNotFoundException.
                            bulkCopy.ColumnMappings.Add(csvData.GetName(i), columns[csvData.GetName(i).ToUpper()]);
                        }
                        bulkCopy.DestinationTableName = String.Format("[{0}]", stagingTableName);
                        bulkCopy.BatchSize = rp.BatchSize;
                        bulkCopy.BulkCopyTimeout = 0;
                        bulkCopy.WriteToServer(csvData);
                    }
                }
            }
            Logger.Log(FunctionType.BulkLoad, rp.SFTableInfo.TableName, TableTaskType.Replicate, start, -1);
            // Reached only after the load returns, so an exception during the load leaves the CSV
            // file in BulkPath.
            File.Delete(fileName);
        }
    }
}
