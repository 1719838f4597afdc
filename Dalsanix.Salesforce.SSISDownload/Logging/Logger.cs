using System;

namespace Dalsanix.Salesforce.SSISDownload.Logging
{
    /// <summary>
    /// The step of a table task that a log line reports.
    /// </summary>
    public enum FunctionType
    {
        BulkQuery,
        WebServiceGetTable,
        BulkLoad,
        DownloadData,
        UpdateCmd
    }

    /// <summary>
    /// The table task that a log line belongs to.
    /// </summary>
    public enum TableTaskType
    {
        Update,
        Refresh,
        Replicate
    }

    /// <summary>
    /// Writes one line a step to standard output.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Logs the time, table, task, step, rows (-1 when not counted) and the seconds since start.
        /// </summary>
        public static void Log(FunctionType function, string table, TableTaskType task, DateTime start, int rows)
        {
            DateTime now = DateTime.Now;
            Console.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3} rows={4} seconds={5:0.000}",
                now, table, task, function, rows, (now - start).TotalSeconds));
        }
    }
}
