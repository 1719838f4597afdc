using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using Dalsanix.Salesforce.SSISDownload;
using Dalsanix.Salesforce.SSISDownload.SFTableOperations;
using Dalsanix.Salesforce.Tools;
using Dalsanix.Salesforce.Tools.SFPartner;
using Dalsanix.salesforceExtensions;
using SalesforceStandIn;
using Xunit;
using Index = Dalsanix.Salesforce.SSISDownload.SFTableOperations.Index;

namespace Dalsanix.Tests
{
    /// <summary>
    /// The download jobs, from the Salesforce stand-in into the SQL Server stand-in; each test has
    /// its own object and so its own table.
    /// </summary>
    [Collection("stand-ins")]
    public class JobTests
    {
        private readonly StandInFixture m_Fixture;

        public JobTests(StandInFixture fixture)
        {
            m_Fixture = fixture;
        }

        /// <summary>
        /// Each case uses its own object name, so the standard and bulk runs write separate tables
        /// in the shared database.
        /// </summary>
        [Theory]
        [InlineData("CopyStandard", false)]
        [InlineData("CopyBulk", true)]
        public void RefreshOfAMissingTableCopiesEveryRecord(string name, bool bulk)
        {
            // 250 records: CreatedDate runs from Today minus 10 days up by one minute per record.
            m_Fixture.AddObject(name, 250);
            // The empty second argument means there is no kept update staging table to consume.
            Run(name, bulk, rp => TableRefresher.Refresh(rp, ""));
            Assert.Equal(250, Convert.ToInt32(Scalar(String.Format("select count(*) from [{0}]", name))));
            using (SqlConnection connection = new SqlConnection(m_Fixture.ConnectionString))
            {
                connection.Open();
                SqlCommand cmd = new SqlCommand(String.Format("select CreatedDate, Amount, IsActive, Quantity, Description from [{0}] where Id = @id", name), connection);
                cmd.Parameters.AddWithValue("@id", StandInFixture.Id(7));
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // Record 7 traced through the fixture: CreatedDate is Today minus 10 days plus
                    // 7 minutes, Amount 1.25 × 7 = 8.75, IsActive true because 7 is odd, Quantity
                    // 7, and Description "Note 7" because odd records have one.
                    object[] expected = { m_Fixture.Today.AddDays(-10).AddMinutes(7), 8.75m, true, 7, "Note 7" };
                    object[] values = new object[5];
                    reader.GetValues(values);
                    Assert.Equal(expected, values);
                }
            }
            // Record 8 is even, so its Description is null in the org and must arrive as SQL NULL,
            // which ExecuteScalar returns as DBNull.
            Assert.IsType<DBNull>(Scalar(String.Format("select Description from [{0}] where Id = @id", name), StandInFixture.Id(8)));
        }

        [Theory]
        [InlineData("RefreshStandard", false)]
        [InlineData("RefreshBulk", true)]
        public void RefreshAddsNewRecordsOnceAndLeavesOlderOnes(string name, bool bulk)
        {
            // 20 records, created at minutes 0 to 19 after Today minus 10 days.
            OrgObject o = m_Fixture.AddObject(name, 20);
            Run(name, bulk, rp => TableRefresher.Refresh(rp, ""));
            lock (m_Fixture.Org)
            {
                // Record 0 was created at minute 0, before the overlap window, so this change must
                // not reach the table; record 20 at minute 40 is newer than anything copied.
                o.Records[0]["Name"] = "Changed";
                o.Records.Add(NewRecord(20, m_Fixture.Today.AddDays(-10).AddMinutes(40)));
            }
            // Records 5 to 19 lie inside the 15-minute overlap and are fetched again.
            Run(name, bulk, rp => TableRefresher.Refresh(rp, ""));
            // 20 old rows plus one new row; refetched records must not be inserted twice.
            Assert.Equal(21, Convert.ToInt32(Scalar(String.Format("select count(*) from [{0}]", name))));
            Assert.Equal("Name 0", Scalar(String.Format("select Name from [{0}] where Id = @id", name), StandInFixture.Id(0)));
        }

        [Fact]
        public void RefreshOfAStaleTableCopiesItAgainWhole()
        {
            // Every CreatedDate is pushed back 40 days, which is what makes the first copy count
            // as stale for the next refresh.
            OrgObject o = m_Fixture.AddObject("Stale", 3);
            lock (m_Fixture.Org)
            {
                foreach (JsonObject record in o.Records)
                {
                    record["CreatedDate"] = m_Fixture.Today.AddDays(-40).ToUniversalTime().ToString("o");
                }
            }
            Run("Stale", false, rp => TableRefresher.Refresh(rp, ""));
            lock (m_Fixture.Org)
            {
                o.Records[0]["Name"] = "Changed";
            }
            // An incremental refresh would not refetch record 0, so finding "Changed" shows the
            // table was copied again in full.
            Run("Stale", false, rp => TableRefresher.Refresh(rp, ""));
            Assert.Equal("Changed", Scalar("select Name from [Stale] where Id = @id", StandInFixture.Id(0)));
        }

        [Theory]
        [InlineData("UpdateStandard", false)]
        [InlineData("UpdateBulk", true)]
        public void UpdateAppliesChangedRecords(string name, bool bulk)
        {
            OrgObject o = m_Fixture.AddObject(name, 10);
            // The first copy always uses the standard API; only the Update under test switches
            // between standard and bulk.
            Run(name, false, rp => TableRefresher.Refresh(rp, ""));
            lock (m_Fixture.Org)
            {
                o.Records[3]["Name"] = "Changed";
                o.Records[3]["Amount"] = 99.5m;
                // Setting SystemModstamp, the object's modified-date field, to now is what marks
                // record 3 as changed; the other records keep Today minus 1 day.
                o.Records[3]["SystemModstamp"] = DateTime.UtcNow.ToString("o");
            }
            string kept = null;
            // Passing false asks Update not to keep its staging table, so it returns "" and drops
            // stagingupdate_<name>.
            Run(name, bulk, rp => kept = TableUpdater.Update(rp, false));
            Assert.Equal("", kept);
            Assert.Equal("Changed", Scalar(String.Format("select Name from [{0}] where Id = @id", name), StandInFixture.Id(3)));
            Assert.Equal(99.5m, Scalar(String.Format("select Amount from [{0}] where Id = @id", name), StandInFixture.Id(3)));
            // No matching row in sys.objects makes ExecuteScalar return null rather than DBNull,
            // so this checks that the staging table is gone.
            Assert.Null(Scalar(String.Format("select object_id from sys.objects where name = 'stagingupdate_{0}'", name)));
        }

        [Fact]
        public void UpdateAndRefreshOnAFinnishMachineSendInvariantTimes()
        {
            OrgObject o = m_Fixture.AddObject("Finnish", 10);
            Run("Finnish", false, rp => TableRefresher.Refresh(rp, ""));
            lock (m_Fixture.Org)
            {
                o.Records[3]["Name"] = "Changed";
                o.Records[3]["SystemModstamp"] = DateTime.UtcNow.ToString("o");
                // Record 10 is created at minute 30, after the newest copied record at minute 9,
                // so the refresh must add it.
                o.Records.Add(NewRecord(10, m_Fixture.Today.AddDays(-10).AddMinutes(30)));
            }
            // The culture is thread-wide, so the old one is saved and restored in finally;
            // otherwise later tests on the same thread would run under fi-FI.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // fi-FI formats dates and times unlike the invariant culture, so both jobs must format
            // their query times invariantly to find the changed and the new records.
            CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
            try
            {
                Run("Finnish", false, rp => TableUpdater.Update(rp, false));
                Run("Finnish", false, rp => TableRefresher.Refresh(rp, ""));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal("Changed", Scalar("select Name from [Finnish] where Id = @id", StandInFixture.Id(3)));
            // 10 copied rows plus the record added above.
            Assert.Equal(11, Convert.ToInt32(Scalar("select count(*) from [Finnish]")));
        }

        [Fact]
        public void KeptUpdateStagingTableFeedsTheNextRefresh()
        {
            OrgObject o = m_Fixture.AddObject("Kept", 10);
            Run("Kept", false, rp => TableRefresher.Refresh(rp, ""));
            lock (m_Fixture.Org)
            {
                o.Records.Add(NewRecord(10, m_Fixture.Today.AddDays(-10).AddMinutes(30)));
            }
            string kept = null;
            // With true, Update keeps its staging table and returns its name instead of "".
            Run("Kept", false, rp => kept = TableUpdater.Update(rp, true));
            Assert.Equal("stagingupdate_Kept", kept);
            // The main table still has 10 rows while the staging table has 11, so Update staged
            // the new record but did not insert it into the main table.
            Assert.Equal(10, Convert.ToInt32(Scalar("select count(*) from [Kept]")));
            Assert.Equal(11, Convert.ToInt32(Scalar("select count(*) from [stagingupdate_Kept]")));

            // Passing the kept name lets Refresh take its rows from that table, which it then
            // drops.
            Run("Kept", false, rp => TableRefresher.Refresh(rp, kept));
            Assert.Equal(11, Convert.ToInt32(Scalar("select count(*) from [Kept]")));
            Assert.Null(Scalar("select object_id from sys.objects where name = 'stagingupdate_Kept'"));
        }

        [Fact]
        public void UpdateWithoutModifiedDateFieldOrTableReturnsEmpty()
        {
            // The object exists in the org but no table was ever created for it, so Update has
            // nothing to update.
            m_Fixture.AddObject("NeverCopied", 1);
            string kept = null;
            Run("NeverCopied", false, rp => kept = TableUpdater.Update(rp, true));
            Assert.Equal("", kept);

            // Built straight from a describe result with only an Id field, so there is no
            // modified-date field; the parameter carries no connection or destination.
            SFTableInfo info = new SFTableInfo();
            info.Init(new DescribeSObjectResult { name = "NoStamp", fields = new[] { new Field { name = "Id", type = fieldType.id, length = 18 } } });
            Assert.Equal("", TableUpdater.Update(new ReplicationParameter { SFTableInfo = info }, true));
        }

        [Fact]
        public void FullCopyKeepsTheTablesIndexes()
        {
            m_Fixture.AddObject("Indexed", 5);
            Run("Indexed", false, rp => TableRefresher.Refresh(rp, ""));
            // Key columns are added out of order: ordinal 2 first, then ordinal 1. The expected
            // lines list Id before Name, so CreateIndexQuery orders key columns by ordinal, not by
            // call order.
            Index clustered = new Index { IndexName = "IX_Id", TableName = "[Indexed]", IsUnique = true, Clustered = "CLUSTERED", DataSpaceName = "PRIMARY" };
            clustered.AddColumn(2, "Name", false);
            clustered.AddColumn(1, "Id", true);
            clustered.AddIncludedColumn("Amount");
            // Read against the expected lines: padded True, fill factor 80, ignore_dup_key True,
            // row locks True, page locks False, and page compression, which sys.partitions reports
            // as 2.
            clustered.SetRelationalIndexOptions(true, 80, true, true, false, DataCompression.Page);
            // No options are set here, and the expected line shows the server defaults: fill
            // factor 0, row and page locks allowed, no compression.
            Index nonClustered = new Index { IndexName = "IX_Name", TableName = "[Indexed]" };
            nonClustered.AddColumn(1, "Name", false);
            Execute(clustered.CreateIndexQuery());
            Execute(nonClustered.CreateIndexQuery());
            List<string> indexes = Indexes("Indexed");
            Assert.Equal(new[]
            {
                "IX_Id CLUSTERED True 80 True True True False 2 Id 1 True False",
                "IX_Id CLUSTERED True 80 True True True False 2 Name 2 False False",
                "IX_Id CLUSTERED True 80 True True True False 2 Amount 0 False True",
                "IX_Name NONCLUSTERED False 0 False False True True 0 Name 1 False False"
            }, indexes);

            // A full copy rebuilds the table, so identical index lines before and after show the
            // indexes were carried over.
            Run("Indexed", false, rp => TableReplicator.Replicate(rp));
            Assert.Equal(indexes, Indexes("Indexed"));
            Assert.Equal(5, Convert.ToInt32(Scalar("select count(*) from [Indexed]")));

            // The copy target has only the three columns the two indexes use, in the same types
            // the staging script gives them.
            Execute("create table IndexCopy (\n[Amount] \tDecimal(18,2)\n,[Id] \tNVarChar(18)\n,[Name] \tNVarChar(80)\n)");
            using (SqlConnection connection = new SqlConnection(m_Fixture.ConnectionString))
            {
                IndexesReplicator.Replicate(connection, "Indexed", "IndexCopy");
            }
            Assert.Equal(indexes, Indexes("IndexCopy"));
        }

        /// <summary>
        /// Builds a record with only the fields the tests need; Description, Score, Status and
        /// StartTime are left out, so they arrive as null.
        /// </summary>
        private JsonObject NewRecord(int i, DateTime created)
        {
            return new JsonObject
            {
                ["Id"] = StandInFixture.Id(i), ["Name"] = "Name " + i, ["Amount"] = 1m, ["Quantity"] = i, ["IsActive"] = true,
                ["CreatedDate"] = created.ToUniversalTime().ToString("o"), ["SystemModstamp"] = DateTime.UtcNow.ToString("o")
            };
        }

        /// <summary>
        /// Logs in, describes the object and runs the job as the SSIS host does.
        /// </summary>
        private void Run(string name, bool bulk, Action<ReplicationParameter> job)
        {
            // Each job gets a fresh login, which is disposed and so logged out once the job
            // returns.
            using (ISalesForceConnection connection = m_Fixture.Login())
            {
                SFTableInfo info = new SFTableInfo();
                info.Init(connection.SalesForceService.describeSObject(name));
                // BulkPath is the temp directory, which serves as the working folder when
                // UseBulkAPI is true.
                job(new ReplicationParameter
                {
                    DestConnectionString = m_Fixture.ConnectionString, SFTableInfo = info, SalesForceConnection = connection,
                    UseBulkAPI = bulk, BulkRowCutoff = 0, BulkPath = Path.GetTempPath()
                });
            }
        }

        /// <summary>
        /// Returns the first column of the first row: null when there are no rows, and DBNull when
        /// that value is SQL NULL.
        /// </summary>
        private object Scalar(string sql, string id = null)
        {
            using (SqlConnection connection = new SqlConnection(m_Fixture.ConnectionString))
            {
                connection.Open();
                SqlCommand cmd = new SqlCommand(sql, connection);
                // The @id parameter is added only when the query uses it.
                if (id != null)
                {
                    cmd.Parameters.AddWithValue("@id", id);
                }
                return cmd.ExecuteScalar();
            }
        }

        private void Execute(string sql)
        {
            using (SqlConnection connection = new SqlConnection(m_Fixture.ConnectionString))
            {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One line an index column: index, kind, unique, fill factor, padded, ignore_dup_key, row
        /// and page locks, compression, column, key ordinal, descending, included.
        /// </summary>
        private List<string> Indexes(string table)
        {
            // Rows are ordered by index name, then column position within the index, so comparing
            // two lists also checks key and include order.
            List<string> lines = new List<string>();
            using (SqlConnection connection = new SqlConnection(m_Fixture.ConnectionString))
            {
                connection.Open();
                // The subquery takes the maximum compression over the index's partitions, which
                // gives one value per index line.
                SqlCommand cmd = new SqlCommand("select i.name, i.type_desc, i.is_unique, i.fill_factor, i.is_padded, i.ignore_dup_key, i.allow_row_locks, i.allow_page_locks"
                    + ", (select max(p.data_compression) from sys.partitions p where p.object_id = i.object_id and p.index_id = i.index_id), c.name, ic.key_ordinal, ic.is_descending_key, ic.is_included_column"
                    + " from sys.objects o, sys.indexes i, sys.index_columns ic, sys.columns c where o.name = @id and i.object_id = o.object_id"
                    + " and ic.object_id = i.object_id and ic.index_id = i.index_id and c.object_id = ic.object_id and c.column_id = ic.column_id order by i.name, ic.index_column_id", connection);
                cmd.Parameters.AddWithValue("@id", table);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        // Joins the values' default string forms with spaces, so booleans appear
                        // as True or False and a default fill factor appears as 0.
                        lines.Add(String.Join(" ", values));
                    }
                }
            }
            return lines;
        }
    }
}
