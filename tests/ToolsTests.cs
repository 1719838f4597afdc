using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Dalsanix.Salesforce.Tools;
using Dalsanix.Salesforce.Tools.SFPartner;
using Dalsanix.salesforceExtensions;
using Dalsanix.SalesforceTools;
using Xunit;

namespace Dalsanix.Tests
{
    [Collection("stand-ins")]
    public class ToolsTests
    {
        private readonly StandInFixture m_Fixture;

        public ToolsTests(StandInFixture fixture)
        {
            m_Fixture = fixture;
        }

        [Fact]
        public void BuildLogsInAndDisposeLogsOut()
        {
            ISalesForceConnection connection = m_Fixture.Login();
            // The instance reported after login is the host and port of the generated service's
            // default Url, which the fixture requires to point at localhost.
            Assert.Equal(new Uri(new SforceService().Url).Authority, connection.SFInstance);
            // A separate raw service reuses the session id, so the same session can be tried
            // before and after Dispose.
            SforceService old = new SforceService { Url = connection.SalesForceService.Url, SessionHeaderValue = new SessionHeader { sessionId = connection.SFSession } };
            // The fixture always creates Account with 5 records.
            Assert.Equal(5, old.query("select count() from Account").size);
            connection.Dispose();
            Assert.StartsWith("INVALID_SESSION_ID:", Assert.Throws<InvalidOperationException>(() => old.query("select count() from Account")).Message);
        }

        [Fact]
        public void BuildWithAWrongPasswordThrowsTheFaultText()
        {
            Exception e = Assert.Throws<InvalidOperationException>(() => Dalsanix.Salesforce.Tools.SalesForceConnectionFactory.Build(StandInFixture.Username, "wrong"));
            Assert.Equal("INVALID_LOGIN: Invalid username, password, security token; or user locked out.", e.Message);
        }

        [Fact]
        public void InitFromDescribeBuildsScriptsSelectAndTable()
        {
            // No records are needed, only the describe; Deletable is switched off so the flag can
            // be checked on the table info.
            m_Fixture.AddObject("Described", 0).Deletable = false;
            SFTableInfo info = Describe("Described");
            string script = info.GenerateCreateStagingTable();
            // Expected widths traced from the fixture's fields: textarea 32000 becomes
            // NVarChar(max); Status has length 8, but its longest picklist value, "Escalated to
            // support", has 20 characters, so the column is NVarChar(20); time becomes
            // NVarChar(40).
            foreach (string column in new[] { "[Description] \tNVarChar(max)", "[Amount] \tDecimal(18,2)", "[Score] \tDecimal(10,4)", "[Status] \tNVarChar(20)", "[StartTime] \tNVarChar(40)", "[Name] \tNVarChar(80)", "[Quantity] \tInt", "[IsActive] \tBit" })
            {
                Assert.Contains(column, script);
            }
            Assert.Contains(" create table staging_Described (", script);
            Assert.Contains(" create table stagingupdate_Described (", info.GenerateCreateUpdateStagingTable());
            // The select lists the fields in alphabetical order, not in the describe's order, one
            // per line with a leading comma.
            string[] names = { "Amount", "CreatedDate", "Description", "Id", "IsActive", "Name", "Quantity", "Score", "StartTime", "Status", "SystemModstamp" };
            Assert.Equal(String.Format("select {0}{1}{0}From Described{0}", Environment.NewLine, String.Join(Environment.NewLine + ",", names)), info.GenerateSelectAll());
            // In the same alphabetical order: Score, a double, maps to decimal like Amount, and
            // the id and time fields map to string.
            Type[] types = { typeof(decimal), typeof(DateTime), typeof(string), typeof(string), typeof(bool), typeof(string), typeof(int), typeof(decimal), typeof(string), typeof(string), typeof(DateTime) };
            Assert.Equal(types, info.GenerateEmptyDataTable().Columns.Cast<DataColumn>().Select(c => c.DataType));
            Assert.Equal("CreatedDate", info.GetCreatedDateField());
            Assert.Equal("SystemModstamp", info.GetModifiedDateField());
            Assert.False(info.Deletable);
            Assert.Throws<KeyNotFoundException>(() => info["Missing"]);
        }

        /// <summary>
        /// Read against the expected elements: Key is written as the Id field, City is cut to 5
        /// characters, Source is written as LeadSource with "Web" when it is null, unset Left is
        /// left out, and unset Kept still appears as an empty element.
        /// </summary>
        [SalesforceEntitiy("Contact")]
        private class Contact : ISalesforceEntity
        {
            [SalesforceColumn(false, "Id", 0, null, true)]
            public string Key { get; set; }
            [SalesforceColumn(false, null, 5, null, false)]
            public string City { get; set; }
            [SalesforceColumn(false, "LeadSource", 0, "Web", false)]
            public string Source { get; set; }
            [SalesforceColumn]
            public DateTime Birthdate { get; set; }
            [SalesforceColumn]
            public string Left { get; set; }
            [SalesforceColumn(true)]
            public string Kept { get; set; }
            [SalesforceColumn]
            public decimal Amount { get; set; }
        }

        /// <summary>
        /// Has no SalesforceEntitiy attribute, so ToSObject throws on it.
        /// </summary>
        private class Unmarked : ISalesforceEntity
        {
        }

        [Fact]
        public void ToSObjectWritesTheAttributedProperties()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes 1.5 as "1,5", so "Amount=1.5" shows the values are formatted
            // invariantly; the old culture is restored in finally.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            sObject o;
            try
            {
                o = new Contact { Key = "003000000000001AAA", City = "Oslo Norway", Birthdate = new DateTime(2012, 3, 5, 14, 30, 0), Amount = 1.5m }.ToSObject();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal("Contact", o.type);
            Assert.Equal("003000000000001AAA", o.Id);
            // The DateTime carries a time of 14:30, but Birthdate is written as the date only.
            Assert.Equal(new[] { "Id=003000000000001AAA", "City=Oslo ", "LeadSource=Web", "Birthdate=2012-03-05", "Kept=", "Amount=1.5" }, o.Any.Select(e => e.Name + "=" + e.InnerText));
            Assert.Throws<InvalidOperationException>(() => new Unmarked().ToSObject());
        }

        [Fact]
        public void GetDataTableReadsEveryBatchTyped()
        {
            // 450 records; the call must return all of them, not just the first batch.
            m_Fixture.AddObject("Paged", 450);
            SFTableInfo info = Describe("Paged");
            using (ISalesForceConnection connection = m_Fixture.Login())
            {
                DataTable table = connection.SalesForceService.GetDataTable(info.GenerateSelectAll(), info);
                Assert.Equal(450, table.Rows.Count);
                // Record 449 traced through the fixture: Amount 1.25 × 449 = 561.25, Score 449 / 8
                // = 56.125, IsActive true because 449 is odd. The columns follow
                // GenerateSelectAll's alphabetical order.
                object[] expected = { 561.25m, m_Fixture.Today.AddDays(-10).AddMinutes(449), "Note 449", StandInFixture.Id(449), true, "Name 449", 449, 56.125m, "10:30:00.000Z", "New", m_Fixture.Today.AddDays(-1).AddMinutes(449) };
                Assert.Equal(expected, table.Rows[449].ItemArray);
                // Record 448 is even, so it has no Description.
                Assert.Equal(DBNull.Value, table.Rows[448]["Description"]);
            }
        }

        [Fact]
        public void ExecuteBlockingQueryWritesTheMatchingRecords()
        {
            m_Fixture.AddObject("Bulk", 3);
            // CreatedDate at or after minute 1 matches records 1 and 2 but not record 0; the
            // header keeps the query's own spelling, "name".
            string soql = String.Format("select Id, name\nfrom Bulk\nwhere CreatedDate >= {0:yyyy-MM-ddTHH:mm:sszzz}", m_Fixture.Today.AddDays(-10).AddMinutes(1));
            string[] expected = { "\"Id\",\"name\"", "\"" + StandInFixture.Id(1) + "\",\"Name 1\"", "\"" + StandInFixture.Id(2) + "\",\"Name 2\"" };
            Assert.Equal(expected, BlockingQuery("Bulk", soql));
        }

        [Fact]
        public void ExecuteBlockingQueryMatchingNothingWritesTheNoRecordsText()
        {
            m_Fixture.AddObject("BulkEmpty", 3);
            // Quantities are 0, 1 and 2, so nothing matches and the file holds only the no-records
            // text.
            Assert.Equal(new[] { "Records not found for this query" }, BlockingQuery("BulkEmpty", "SELECT Id FROM BulkEmpty WHERE Quantity > 2"));
        }

        [Fact]
        public void ExecuteBlockingQueryOfABadQueryThrowsTheBatchMessage()
        {
            m_Fixture.AddObject("BulkBad", 1);
            Exception e = Assert.Throws<InvalidOperationException>(() => BlockingQuery("BulkBad", "select Nope from BulkBad"));
            Assert.Equal("INVALID_FIELD: No such column 'Nope' on entity 'BulkBad'.", e.Message);
        }

        private SFTableInfo Describe(string name)
        {
            using (ISalesForceConnection connection = m_Fixture.Login())
            {
                SFTableInfo info = new SFTableInfo();
                info.Init(connection.SalesForceService.describeSObject(name));
                return info;
            }
        }

        private string[] BlockingQuery(string sObject, string soql)
        {
            // GetTempFileName creates the file empty; it is deleted in finally even when the query
            // throws.
            string file = Path.GetTempFileName();
            try
            {
                using (ISalesForceConnection connection = m_Fixture.Login())
                {
                    connection.ExecuteBlockingQuery(sObject, ConcurrencyMode.Parallel, soql, 1000, file);
                }
                // The file is read only after the connection is disposed, so ExecuteBlockingQuery
                // has finished writing it.
                return File.ReadAllLines(file);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
