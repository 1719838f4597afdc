using System;
using System.Configuration;
using Dalsanix.Salesforce.SSISDownload;
using Dalsanix.Salesforce.SSISDownload.SFTableOperations;
using Dalsanix.Salesforce.Tools;
using Dalsanix.salesforceExtensions;

namespace Dalsanix.Salesforce.Example
{
    /// <summary>
    /// Does the SSIS host's part: logs in, describes the object, applies its changes keeping the
    /// staging table, then refreshes the table from it (a full copy the first time).
    /// Arguments: user password connectionString object bulkPath useBulkAPI; those left out come
    /// from app.config.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                using (ISalesForceConnection connection = SalesForceConnectionFactory.Build(Setting(args, 0, "User"), Setting(args, 1, "Password")))
                {
                    SFTableInfo tableInfo = new SFTableInfo();
                    tableInfo.Init(connection.SalesForceService.describeSObject(Setting(args, 3, "Object")));
                    ReplicationParameter rp = new ReplicationParameter();
                    rp.DestConnectionString = Setting(args, 2, "ConnectionString");
                    rp.SFTableInfo = tableInfo;
                    rp.SalesForceConnection = connection;
                    rp.BulkPath = Setting(args, 4, "BulkPath");
                    rp.UseBulkAPI = bool.Parse(Setting(args, 5, "UseBulkAPI"));
                    // The Bulk API only when there is at least one record to fetch.
                    rp.BulkRowCutoff = 1;
                    string stagingTable = TableUpdater.Update(rp, true);
                    TableRefresher.Refresh(rp, stagingTable);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        private static string Setting(string[] args, int index, string key)
        {
            return args.Length > index ? args[index] : ConfigurationManager.AppSettings[key];
        }
    }
}
