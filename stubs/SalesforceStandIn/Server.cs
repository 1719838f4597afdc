// Stand-in for a Salesforce org's web endpoints: the HTTPS server, its state, Bulk API 1.0 query jobs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SalesforceStandIn
{
    public static class Program
    {
        /// <summary>
        /// Usage: SalesforceStandIn org-file https://localhost:port
        /// </summary>
        public static void Main(string[] args)
        {
            Start(Org.Load(args[0]), args[1]).WaitForShutdown();
        }

        /// <summary>
        /// Serves the org (changeable between calls) at the url; the caller stops the app.
        /// </summary>
        public static WebApplication Start(Org org, string url)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            new Server(org).Map(app);
            app.Start();
            return app;
        }
    }

    /// <summary>
    /// Server state; jobs and batches (with their CSV as annotation and result id = batch id) in
    /// one map. Each request holds the org's lock.
    /// </summary>
    internal partial class Server
    {
        private static readonly XNamespace A = "http://www.force.com/2009/06/asyncapi/dataload";
        private readonly Org m_Org;
        private readonly HashSet<string> m_Sessions = new HashSet<string>();
        private readonly Dictionary<string, SoqlResult> m_Cursors = new Dictionary<string, SoqlResult>();
        private readonly Dictionary<string, XElement> m_Jobs = new Dictionary<string, XElement>();
        private int m_Counter;

        public Server(Org org)
        {
            m_Org = org;
        }

        /// <summary>
        /// Routes the SOAP and Bulk API calls.
        /// </summary>
        public void Map(WebApplication app)
        {
            string job = "/services/async/25.0/job";
            string batch = job + "/{job}/batch/{batch}";
            app.MapPost("/services/Soap/u/25.0/{org?}", Soap);
            app.MapPost(job, c => Bulk(c, (r, body) =>
            {
                XElement created = XElement.Parse(body);
                created.Add(new XElement(A + "id", NextId("750")), new XElement(A + "state", "Open"));
                m_Jobs.Add(created.Element(A + "id").Value, created);
                return created;
            }));
            app.MapPost(job + "/{job}", c => Bulk(c, (r, body) =>
            {
                Find(r, "Job").SetElementValue(A + "state", XElement.Parse(body).Element(A + "state").Value);
                return Find(r, "Job");
            }));
            app.MapPost(job + "/{job}/batch", c => Bulk(c, AddBatch));
            app.MapGet(batch, c => Bulk(c, (r, body) => Find(r, "Batch")));
            app.MapGet(batch + "/result", c => Bulk(c, (r, body) => new XElement(A + "result-list", Find(r, "Batch").Annotation<string>() == null ? null : new XElement(A + "result", r["batch"]))));
            app.MapGet(batch + "/result/{result}", c => Bulk(c, (r, body) => Find(r, "Batch").Annotation<string>()));
        }

        private string NextId(string prefix)
        {
            return prefix + (++m_Counter).ToString("D12") + "AAA";
        }

        /// <summary>
        /// Checks the session header and answers with the work's XML or CSV text, or an error (400).
        /// </summary>
        private async Task Bulk(HttpContext c, Func<RouteValueDictionary, string, object> work)
        {
            string body = await new StreamReader(c.Request.Body).ReadToEndAsync();
            object result;
            lock (m_Org)
            {
                try
                {
                    if (!m_Sessions.Contains(c.Request.Headers["X-SFDC-Session"].ToString()))
                    {
                        throw new FaultException("InvalidSessionId", "Invalid session id");
                    }
                    result = work(c.Request.RouteValues, body);
                }
                catch (FaultException e)
                {
                    c.Response.StatusCode = 400;
                    result = new XElement(A + "error", new XElement(A + "exceptionCode", e.Code), new XElement(A + "exceptionMessage", e.Message));
                }
            }
            await c.Response.WriteAsync(result is XElement ? ((XElement)result).ToString(SaveOptions.DisableFormatting) : (string)result);
        }

        /// <summary>
        /// Runs the query at once: Completed with its CSV, or Failed with the query's message.
        /// </summary>
        private object AddBatch(RouteValueDictionary r, string body)
        {
            XElement info = new XElement(A + "batchInfo", new XElement(A + "id", NextId("751")), new XElement(A + "jobId", Find(r, "Job").Element(A + "id").Value), new XElement(A + "state", "Completed"));
            try
            {
                SoqlResult q = Soql.Run(m_Org, body);
                info.AddAnnotation(q.Rows.Count == 0 ? "Records not found for this query" : String.Concat(new[] { q.Names.ToArray() }.Concat(q.Rows)
                    .Select(row => String.Join(",", row.Select(v => v == null ? String.Empty : "\"" + v.Replace("\"", "\"\"") + "\"")) + "\r\n")));
            }
            catch (FaultException e)
            {
                info.SetElementValue(A + "state", "Failed");
                info.Add(new XElement(A + "stateMessage", e.Message));
            }
            m_Jobs.Add(info.Element(A + "id").Value, info);
            return info;
        }

        /// <summary>
        /// The job or batch whose id the route value names.
        /// </summary>
        private XElement Find(RouteValueDictionary r, string key)
        {
            XElement item;
            if (!m_Jobs.TryGetValue((string)r[key], out item))
            {
                throw new FaultException("Invalid" + key, String.Format("No such {0}: {1}", key, r[key]));
            }
            return item;
        }
    }
}
