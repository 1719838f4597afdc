// Stand-in for SQL Server: command line host; serves TDS on 127.0.0.1:<port> with data in a SQLite file.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>Runs the stand-in: dotnet run -- &lt;port&gt; &lt;SQLite file&gt;.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (TdsServer server = new TdsServer(Int32.Parse(args[0]), args[1]))
            {
                server.Start();
                Console.WriteLine(String.Format("Stand-in for SQL Server (TDS 7.4, data in SQLite file {0}) listening on 127.0.0.1:{1}", args[1], server.Port));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
