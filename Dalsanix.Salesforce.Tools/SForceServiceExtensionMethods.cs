using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using Dalsanix.Salesforce.Tools.SFPartner;
using Dalsanix.salesforceExtensions;

namespace Dalsanix.Salesforce.Tools
{
    /// <summary>
    /// How the batches of a Bulk API job are run.
    /// </summary>
    public enum ConcurrencyMode
    {
        Parallel,
        Serial
    }

    /// <summary>
    /// Downloads query results through the partner API (GetDataTable) or the Bulk API
    /// (ExecuteBlockingQuery).
    /// </summary>
    public static class SForceServiceExtensionMethods
    {
        /// <summary>
        /// Runs the query and every queryMore after it into a table shaped by the table info; each
        /// value is converted to its column's type and a nil value becomes DBNull.
        /// </summary>
        public static DataTable GetDataTable(this SforceService service, string soql, SFTableInfo tableInfo)
        {
            DataTable table = tableInfo.GenerateEmptyDataTable();
            QueryResult result = service.query(soql);
            while (true)
            {
                if (result.records != null)
                {
                    foreach (sObject record in result.records)
                    {
                        DataRow row = table.NewRow();
                        foreach (XmlElement element in record.Any)
                        {
                            DataColumn column = table.Columns[element.LocalName];
                            bool isNil = element.GetAttribute("nil", XmlSchema.InstanceNamespace) == "true";
                            row[column] = isNil ? DBNull.Value : ToColumnValue(element.InnerText, column.DataType);
                        }
                        table.Rows.Add(row);
                    }
                }
                if (result.done)
                {
                    return table;
                }
                result = service.queryMore(result.queryLocator);
            }
        }

        private static object ToColumnValue(string text, Type type)
        {
            if (type == typeof(byte[]))
            {
                return Convert.FromBase64String(text);
            }
            if (type == typeof(decimal))
            {
                return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            // Datetimes come as UTC (...Z) and are kept as local time, like the web reference did.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs the query as a Bulk API job with one batch, waits for the batch, writes its results
        /// to the CSV file (later results without their header line) and closes the job.
        /// </summary>
        public static void ExecuteBlockingQuery(this ISalesForceConnection connection, string sObject, ConcurrencyMode mode, string soql, int pollMilliseconds, string csvFile)
        {
            string job = String.Format("https://{0}/services/async/25.0/job", connection.SFInstance);
            string jobId = BulkXml(connection, job, JobInfo(String.Format("<operation>query</operation><object>{0}</object><concurrencyMode>{1}</concurrencyMode><contentType>CSV</contentType>", sObject, mode)))["id", BulkNamespace].InnerText;
            try
            {
                string batch = String.Format("{0}/{1}/batch", job, jobId);
                XmlElement info = BulkXml(connection, batch, new StringContent(soql, Encoding.UTF8, "text/csv"));
                batch = String.Format("{0}/{1}", batch, info["id", BulkNamespace].InnerText);
                while (info["state", BulkNamespace].InnerText != "Completed")
                {
                    if (info["state", BulkNamespace].InnerText == "Failed")
                    {
                        throw new InvalidOperationException(info["stateMessage", BulkNamespace].InnerText);
                    }
                    Thread.Sleep(pollMilliseconds);
                    info = BulkXml(connection, batch, null);
                }
                using (StreamWriter writer = new StreamWriter(csvFile))
                {
                    bool first = true;
                    foreach (XmlElement result in BulkXml(connection, batch + "/result", null).GetElementsByTagName("result", BulkNamespace))
                    {
                        using (HttpResponseMessage response = BulkSend(connection, String.Format("{0}/result/{1}", batch, result.InnerText), null))
                        using (StreamReader reader = new StreamReader(response.Content.ReadAsStream()))
                        {
                            if (!first)
                            {
                                reader.ReadLine();
                            }
                            writer.Write(reader.ReadToEnd());
                            first = false;
                        }
                    }
                }
            }
            finally
            {
                BulkXml(connection, String.Format("{0}/{1}", job, jobId), JobInfo("<state>Closed</state>"));
            }
        }

        private const string BulkNamespace = "http://www.force.com/2009/06/asyncapi/dataload";
        private static readonly HttpClient s_Http = new HttpClient();

        private static HttpContent JobInfo(string content)
        {
            string xml = String.Format("<jobInfo xmlns=\"{0}\">{1}</jobInfo>", BulkNamespace, content);
            return new StringContent(xml, Encoding.UTF8, "application/xml");
        }

        /// <summary>
        /// Posts the content, or gets when it is null, with the session header; an error answer
        /// throws with its exception code and message.
        /// </summary>
        private static HttpResponseMessage BulkSend(ISalesForceConnection connection, string url, HttpContent content)
        {
            HttpRequestMessage request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, url);
            request.Content = content;
            request.Headers.Add("X-SFDC-Session", connection.SFSession);
            HttpResponseMessage response = s_Http.Send(request);
            if (!response.IsSuccessStatusCode)
            {
                XmlElement error = Load(response);
                throw new InvalidOperationException(String.Format("{0}: {1}", error["exceptionCode", BulkNamespace].InnerText, error["exceptionMessage", BulkNamespace].InnerText));
            }
            return response;
        }

        private static XmlElement BulkXml(ISalesForceConnection connection, string url, HttpContent content)
        {
            using (HttpResponseMessage response = BulkSend(connection, url, content))
            {
                return Load(response);
            }
        }

        private static XmlElement Load(HttpResponseMessage response)
        {
            XmlDocument document = new XmlDocument();
            document.Load(response.Content.ReadAsStream());
            return document.DocumentElement;
        }
    }
}
