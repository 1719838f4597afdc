/*
 * Adds newly created Salesforce records to an existing local copy of a table, and falls back to a
 * full replicate when the table is missing, empty or stale. The newest local created-date value,
 * minus a 15-minute overlap, is the lower bound for the download. Ids already stored inside that
 * window are collected first so that overlapping records are skipped. Records come from either the
 * SOAP query API or the bulk API, chosen by the remote count, and are written with SqlBulkCopy. A
 * local staging table, when named, can supply the rows instead of Salesforce.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Globalization;
using System.Text;
using System.Data.SqlClient;

using LumenWorks.Framework.IO.Csv;

using Dalsanix.Salesforce.Tools;
using Dalsanix.Salesforce.Tools.SFPartner;
using Dalsanix.Salesforce.SSISDownload.Logging;
using Dalsanix.Salesforce.SSISDownload.SFTableOperations;

namespace Dalsanix.Salesforce.SSISDownload.SFTableOperations
{
    public static class TableRefresher
    {
        /// <summary>
        /// Both full-replicate exits hand off to TableReplicator.Replicate. The connection opened
        /// here is disposed when the using block ends.
        /// </summary>
        public static void Refresh(ReplicationParameter rp, string updateTableName )
        {
            using (SqlConnection Dest = new SqlConnection(rp.DestConnectionString))
            {
                {
                    Dest.Open();
                    SqlCommand cmd = Dest.CreateCommand();
                    cmd.CommandText = "select object_id from sys.objects where name = @tableName";
                    cmd.Parameters.AddWithValue("@tableName", (object)rp.SFTableInfo.TableName ?? DBNull.Value);
                    object result = cmd.ExecuteScalar();
                    cmd.Parameters.Clear();
                    // ExecuteScalar gives null when no sys.objects row matches, which means the
                    // table does not exist locally.
                    if (result == null || result is System.DBNull)
                    {
                        TableReplicator.Replicate(rp);
                        return;
                    }

                    string CreatedDate = rp.SFTableInfo.GetCreatedDateField();
                    cmd.CommandText = String.Format("select max({0}) from [{1}]", CreatedDate, rp.SFTableInfo.TableName);
                    result = cmd.ExecuteScalar();
                    DateTime LastLoad = new DateTime(1970, 1, 1);
                    // DBNull means the table has no rows. A newest value 30 days before today
                    // triggers a full replicate, while one 10 days old continues with an
                    // incremental load.
                    if (result is System.DBNull || (DateTime)result < DateTime.Today.AddDays(-29))
                    {
                        TableReplicator.Replicate(rp);
                        return;
                    }
                    // The 15-minute overlap re-fetches recent records. For example, a newest value
                    // at 10:00 downloads from 09:45, and rows already stored in that window are
                    // skipped through Ids.
                    LastLoad = ((DateTime)result).AddMinutes(-15);

                    int rows = 0;
                    bool doRecon = false;
                    // When a staging table name is given, its rows are inserted first and the
                    // staging table is dropped whether or not that worked. A successful insert
                    // ends the refresh without contacting Salesforce.
                    if (updateTableName != string.Empty)
                    {
                        doRecon = UseLocalData(rp, Dest, updateTableName);
                        dropUpdateTable(Dest, updateTableName);
                        if (doRecon)
                        {
                            return;
                        }

                    }

                    // The same instant is formatted twice: once as a SQL literal for the local
                    // query, and once with a UTC offset (zzz) for the Salesforce query.
                    string sfStartTime = LastLoad.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    string soapStartTime = LastLoad.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

                    cmd.CommandText = String.Format("select Id from [{0}] where {1} >= '{2}'", rp.SFTableInfo.TableName, CreatedDate, sfStartTime);
                    SqlDataReader reader = cmd.ExecuteReader();
                    Dictionary<string, bool> Ids = new Dictionary<string, bool>();
                    while (reader.Read())
                    {
                        // Dictionary.Add throws if the same Id appears twice in the local window.
                        Ids.Add(reader["Id"].ToString(), true);
                    }
                    reader.Close();

                    // The inner Format inserts the select-all text and turns {{0}} and {{1}} into
                    // {0} and {1}. The outer Format then fills in the field name and start time,
                    // giving "<select-all text>where CreatedField >= start". No space is added
                    // before "where", so the select-all text must end in whitespace.
                    string query = String.Format(String.Format("{0}where {{0}} >= {{1}}",
                            rp.SFTableInfo.GenerateSelectAll()),
                        CreatedDate, soapStartTime);
                    // SOQL COUNT() returns only a size, which decides whether the bulk API is
                    // used.
                    string checkCountQuery = String.Format("Select COUNT() FROM {0} where {1} >= {2}", rp.SFTableInfo.TableName,
                        CreatedDate, soapStartTime);

                    int newSfRecords = 0;

                    DateTime start = DateTime.Now;

                    if (!(rp.UseBulkAPI))
                    {
                        rows = UseStandardAPI(rp, Dest, cmd, query, start, Ids);
                    }
                    else
                    {
                        QueryResult countResult = rp.SalesForceConnection.SalesForceService.query(checkCountQuery);
                        // newSfRecords stays 0 when the count is not positive, so the standard API
                        // path is used unless BulkRowCutoff is 0 or less.
                        if (countResult.size > 0)
                        {
                            newSfRecords = countResult.size;
                        }

                        // decide how many to update based on record count
                        if (newSfRecords >= rp.BulkRowCutoff)
                            rows = UseBulkAPI(rp, Dest, cmd, query, start, Ids);
                        else
                            rows = UseStandardAPI(rp, Dest, cmd, query, start, Ids);
                    }
                }
            }
        }
        private static void dropUpdateTable( SqlConnection dest, string updateTableName)
        {

            // The table is dropped only when object_id finds it, so a name that does not exist is
            // a no-op. A CommandTimeout of 0 lets the command wait without limit.
            if(dest.State != ConnectionState.Open)
            {
                dest.Open();
            }
            StringBuilder dropTbl = new StringBuilder();
            dropTbl.AppendLine(" IF object_id(@updateTableName) is not null")
                    .AppendLine( " begin" )
                    .AppendLine(string.Format(" Drop Table [{0}] ",  updateTableName ))
                    .AppendLine(" end");
            using (SqlCommand cmdDropTbl = dest.CreateCommand())
            {

                cmdDropTbl.CommandTimeout = 0;
                cmdDropTbl.CommandText = dropTbl.ToString();
                cmdDropTbl.Parameters.AddWithValue("@updateTableName", (object)updateTableName ?? DBNull.Value);
                cmdDropTbl.ExecuteNonQuery();
            }
        }

        // Use this to refresh from a table in our local DB
        private static bool UseLocalData(ReplicationParameter rp, SqlConnection dest, string stagingTableName)
        {
            // The statement built here inserts the listed columns from the staging table into the
            // target table, skipping staging rows whose id already exists there. With columns Id
            // and Name, it reads "Insert into [T](Id,Name) Select Id,Name from S where Not Exists
            // (...)".
            StringBuilder InsertStmt = new StringBuilder();
            StringBuilder Fields = new StringBuilder();
            InsertStmt.AppendFormat("Insert into [{0}]", rp.SFTableInfo.TableName);
            InsertStmt.AppendLine("(");
            bool needsComma = false;
            foreach (string fieldName in rp.SFTableInfo.ColumnNames)
            {
                if (needsComma)
                {
                    Fields.Append(",");
                }
                Fields.Append(fieldName);
                needsComma = true;
            }
            InsertStmt.AppendLine(Fields.ToString());
            InsertStmt.AppendLine(")");
            InsertStmt.AppendFormat("Select {0} from {1}", Fields.ToString(), stagingTableName);
            InsertStmt.AppendFormat(" where Not Exists ( select 1 from [{1}] where {0}.id = [{1}].id ) ", stagingTableName, rp.SFTableInfo.TableName);
            if (dest.State != ConnectionState.Open)
            {
                dest.Open();
            }
            using (SqlCommand cmdInsert = dest.CreateCommand())
            {

                cmdInsert.CommandTimeout = 0;
                cmdInsert.CommandText = InsertStmt.ToString();
                // Any failure of the insert is swallowed and reported as false. The caller then
                // goes on to the Salesforce download instead.
                try
                {
                    cmdInsert.ExecuteNonQuery();
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }
        private static int UseBulkAPI(ReplicationParameter rp, SqlConnection Dest, SqlCommand cmd, string query,
            DateTime start, Dictionary<string, bool> Ids)
        {
            string fileName = String.Format("{0}/{1}Refresh.csv", rp.BulkPath, rp.SFTableInfo.TableName);
            // Any file left from a previous run is deleted before the blocking bulk query writes
            // its CSV result to this path.
            if (File.Exists(fileName)) File.Delete(fileName);
            SForceServiceExtensionMethods.ExecuteBlockingQuery(rp.SalesForceConnection, rp.SFTableInfo.TableName,
                ConcurrencyMode.Parallel,
                query,  // filters records to be downloaded
                30000,
                fileName);
            using (StreamReader reader = new StreamReader(fileName))
            {
                Logger.Log(FunctionType.BulkQuery, rp.SFTableInfo.TableName,
                    TableTaskType.Update, start, -1);
                // One line is read, then the stream is rewound and the buffer discarded, so the
                // CsvReader starts at the header line. The true argument tells it the file has
                // headers.
                reader.ReadLine();
                reader.BaseStream.Position = 0;
                reader.DiscardBufferedData();
                using (CsvReader csvReader = new CsvReader(reader, true))
                {
                    using (CSVDataReaderAdapter csvAdapter = new CSVDataReaderAdapter(csvReader))
                    {

                        // check if the table has decimal data types
                        List<string> decList = TableUtilities.GetDBDecimals(rp.SFTableInfo.TableName, Dest);
                        // Destination columns of decimal type are registered with the adapter
                        // before any rows are read.
                        foreach (string decString in decList)
                        {
                            csvAdapter.AddDecimalOveride(decString);
                        }

                        DataTable dt = new DataTable();
                        for (int i = 0; i < csvAdapter.FieldCount; i++)
                        {
                            // Column names are lowercased here and uppercased at mapping time, so
                            // the lookup in dicColumns does not depend on the CSV header's
                            // casing.
                            dt.Columns.Add(csvAdapter.GetName(i).ToLower(), csvAdapter.GetFieldType(i));
                        }

                        while (csvAdapter.Read())
                        {
                            // CSV rows whose id is already stored locally within the overlap
                            // window are skipped.
                            if (!(Ids.ContainsKey(csvAdapter["id"].ToString())))
                            {
                                object[] values = new object[csvAdapter.FieldCount];
                                csvAdapter.GetValues(values);
                                DataRow row = dt.NewRow();
                                row.ItemArray = values;
                                dt.Rows.Add(row);
                            }
                        }

                        if (Dest.State != ConnectionState.Open)
                        {
                            Dest.Open();
                        }
                        Dictionary<string, string> dicColumns = TableUtilities.GetDBCasedNames(rp.SFTableInfo.TableName, Dest);
                        SqlBulkCopy bulkCopy = new SqlBulkCopy(Dest);

                        try
                        {
                            for (int i = 0; i < dt.Columns.Count; i++)
                            {
                                string colName = dt.Columns[i].ColumnName;
                                // Each CSV column is mapped to the destination column found under
                                // its uppercased name. A CSV column with no matching table column
                                // makes the dictionary lookup throw.
                                bulkCopy.ColumnMappings.Add(colName, dicColumns[colName.ToUpper()]);
                            }
                            bulkCopy.DestinationTableName = String.Format("[{0}]", rp.SFTableInfo.TableName);
                            bulkCopy.BatchSize = rp.BatchSize;
                            bulkCopy.BulkCopyTimeout = 0;
                            bulkCopy.WriteToServer(dt);
                        }
                        finally
                        {
                            ((IDisposable)bulkCopy).Dispose();
                        }
                    }
                }
            }
            try
            {
                // Failing to delete the temporary CSV is ignored, because the rows are already
                // loaded.
                File.Delete(fileName);
            }
            catch
            { }

            // The bulk path does not report a row count, so it returns -1, matching the -1 passed
            // to the log above.
            return -1;

        }
        private static int UseStandardAPI(ReplicationParameter rp, SqlConnection Dest, SqlCommand cmd, string query, DateTime start, Dictionary<string, bool> Ids)
        {
            int rows;
            // The returned row count is taken before filtering, so it includes records that are
            // then skipped as already present.
            DataTable dt = SForceServiceExtensionMethods.GetDataTable(rp.SalesForceConnection.SalesForceService, query, rp.SFTableInfo);
            rows = dt.Rows.Count;

            Logger.Log(FunctionType.WebServiceGetTable, rp.SFTableInfo.TableName,
                TableTaskType.Refresh, start, rows);

            // need to filter out rows that already exist.
            start = DateTime.Now;
            // Clone copies only the schema. Rows are re-added through ItemArray because a DataRow
            // cannot belong to two tables.
            DataTable dtFiltered = dt.Clone();
            foreach (DataRow row in dt.Rows)
            {
                if (!(Ids.ContainsKey(row["Id"].ToString())))
                {
                    dtFiltered.Rows.Add(row.ItemArray);
                }
            }
            // start is reset so the BulkLoad log entry times only the SqlBulkCopy write.
            start = DateTime.Now;
            SqlBulkCopy bulkCopy = new SqlBulkCopy(Dest);
            try
            {
                bulkCopy.DestinationTableName = String.Format("[{0}]", rp.SFTableInfo.TableName);
                bulkCopy.BulkCopyTimeout = 0;  //don't timeout
                bulkCopy.BatchSize = rp.BatchSize;
                bulkCopy.WriteToServer(dtFiltered);
            }
            finally
            {
                ((IDisposable)bulkCopy).Dispose();
            }
            Logger.Log(FunctionType.BulkLoad, rp.SFTableInfo.TableName, TableTaskType.Refresh, start, dtFiltered.Rows.Count);
            return rows;
        }
    }
}
