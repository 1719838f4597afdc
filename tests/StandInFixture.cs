// Starts the stand-ins the tests talk to: a Salesforce org on the port that App.config's Url names,
// and SQL Server on a free port with a temporary SQLite file.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalsanix.Salesforce.Tools;
using Dalsanix.Salesforce.Tools.SFPartner;
using Microsoft.AspNetCore.Builder;
using SalesforceStandIn;
using SqlServerStandIn;
using Xunit;

namespace Dalsanix.Tests
{
    [CollectionDefinition("stand-ins")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }

    /// <summary>
    /// One Salesforce stand-in for all tests, serving an org read from a file it writes with dates
    /// relative to Today. Each test adds its own object (AddObject) and may change it between calls.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public const string Username = "tester@example.com";
        public const string Password = "secret";

        private readonly string m_OrgFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-org.json");
        private readonly WebApplication m_Salesforce;
        private readonly string m_SqlFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        private readonly TdsServer m_Sql;

        public StandInFixture()
        {
            Org org = new Org();
            org.Users.Add(new OrgUser { Username = Username, Password = Password });
            org.Objects.Add(NewObject("Account", 5));
            File.WriteAllText(m_OrgFile, JsonSerializer.Serialize(org, Org.JsonOptions));
            Org = Org.Load(m_OrgFile);
            Uri url = new Uri(new SforceService().Url);
            if (!url.IsLoopback)
            {
                throw new InvalidOperationException("testhost.dll.config must point the Url at localhost, not " + url);
            }
            m_Salesforce = SalesforceStandIn.Program.Start(Org, "https://" + url.Authority);
            m_Sql = new TdsServer(0, m_SqlFile);
            m_Sql.Start();
            ConnectionString = String.Format("Server=127.0.0.1,{0};Database=test;User ID=sa;Password=x;Encrypt=false", m_Sql.Port);
        }

        public string ConnectionString { get; private set; }

        public DateTime Today { get; } = DateTime.Today;

        /// <summary>
        /// The org the stand-in serves; lock it while changing it.
        /// </summary>
        public Org Org { get; private set; }

        public ISalesForceConnection Login()
        {
            return SalesForceConnectionFactory.Build(Username, Password);
        }

        /// <summary>
        /// Adds an object of the standard shape with count records: Id, Name, Description (textarea
        /// 32000, null for even i), Amount (currency 18,2: 1.25 i), Score (double 10,4: i / 8),
        /// Quantity (int: i), IsActive (i odd), Status (restricted picklist, length 8, longest value
        /// 20), StartTime (time), CreatedDate (Today - 10 days + i minutes), SystemModstamp (Today
        /// - 1 day + i minutes).
        /// </summary>
        public OrgObject AddObject(string name, int count)
        {
            OrgObject o = NewObject(name, count);
            lock (Org)
            {
                Org.Objects.Add(o);
            }
            return o;
        }

        public static string Id(int i)
        {
            return String.Format("a01{0:D12}AAA", i);
        }

        private OrgObject NewObject(string name, int count)
        {
            OrgObject o = new OrgObject { Name = name };
            o.Fields.Add(new OrgField { Name = "Id", Type = "id", Length = 18 });
            o.Fields.Add(new OrgField { Name = "Name", Type = "string", Length = 80 });
            o.Fields.Add(new OrgField { Name = "Description", Type = "textarea", Length = 32000 });
            o.Fields.Add(new OrgField { Name = "Amount", Type = "currency", Precision = 18, Scale = 2 });
            o.Fields.Add(new OrgField { Name = "Score", Type = "double", Precision = 10, Scale = 4 });
            o.Fields.Add(new OrgField { Name = "Quantity", Type = "int", Precision = 9 });
            o.Fields.Add(new OrgField { Name = "IsActive", Type = "boolean" });
            o.Fields.Add(new OrgField { Name = "Status", Type = "picklist", Length = 8, RestrictedPicklist = true, PicklistValues = { "New", "Closed", "Escalated to support" } });
            o.Fields.Add(new OrgField { Name = "StartTime", Type = "time" });
            o.Fields.Add(new OrgField { Name = "CreatedDate", Type = "datetime" });
            o.Fields.Add(new OrgField { Name = "SystemModstamp", Type = "datetime" });
            for (int i = 0; i < count; i++)
            {
                o.Records.Add(new JsonObject
                {
                    ["Id"] = Id(i), ["Name"] = "Name " + i, ["Description"] = i % 2 == 0 ? null : "Note " + i,
                    ["Amount"] = 1.25m * i, ["Score"] = i / 8m, ["Quantity"] = i, ["IsActive"] = i % 2 == 1, ["Status"] = "New",
                    ["StartTime"] = "10:30:00.000Z", ["CreatedDate"] = Today.AddDays(-10).AddMinutes(i).ToUniversalTime().ToString("o"),
                    ["SystemModstamp"] = Today.AddDays(-1).AddMinutes(i).ToUniversalTime().ToString("o")
                });
            }
            return o;
        }

        public void Dispose()
        {
            m_Salesforce.StopAsync().Wait();
            ((IDisposable)m_Salesforce).Dispose();
            File.Delete(m_OrgFile);
            m_Sql.Dispose();
            File.Delete(m_SqlFile);
        }
    }
}
