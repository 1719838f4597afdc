// Stand-in for the generated partner-API proxy: SOAP 1.1 calls over HTTPS, envelopes built and read by hand.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Dalsanix.Salesforce.Tools.SFPartner
{
    public class SforceService : IDisposable
    {
        private const string EnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string PartnerNamespace = "urn:partner.soap.sforce.com";
        private static readonly HttpClient s_Http = new HttpClient();

        public SforceService()
        {
            Url = Dalsanix.SalesforceTools.Properties.Settings.Default.Dalsanix_SalesforceTools_SFPartner_SforceService;
        }

        public string Url { get; set; }
        public SessionHeader SessionHeaderValue { get; set; }

        public LoginResult login(string username, string password)
        {
            XmlElement result = Send("login", "username", username, "password", password);
            // Only serverUrl and sessionId are filled here, whereas the generated proxy's
            // LoginResult also carries the user id, user info and other login fields.
            return new LoginResult { serverUrl = Text(result, "serverUrl"), sessionId = Text(result, "sessionId") };
        }

        public void logout()
        {
            Send("logout");
        }

        public QueryResult query(string queryString)
        {
            return ToQueryResult(Send("query", "queryString", queryString));
        }

        public QueryResult queryMore(string queryLocator)
        {
            return ToQueryResult(Send("queryMore", "queryLocator", queryLocator));
        }

        public DescribeSObjectResult describeSObject(string sObjectType)
        {
            XmlElement result = Send("describeSObject", "sObjectType", sObjectType);
            List<Field> fields = new List<Field>();
            foreach (XmlElement f in result.GetElementsByTagName("fields", PartnerNamespace))
            {
                List<PicklistEntry> values = new List<PicklistEntry>();
                foreach (XmlElement v in f.GetElementsByTagName("picklistValues", PartnerNamespace))
                {
                    values.Add(new PicklistEntry { value = Text(v, "value") });
                }
                fields.Add(new Field
                {
                    name = Text(f, "name"),
                    type = Enum.Parse<fieldType>(Text(f, "type")),
                    length = Number(f, "length"),
                    precision = Number(f, "precision"),
                    scale = Number(f, "scale"),
                    restrictedPicklist = Flag(f, "restrictedPicklist"),
                    picklistValues = values.ToArray()
                });
            }
            return new DescribeSObjectResult
            {
                name = Text(result, "name"),
                fields = fields.ToArray(),
                replicateable = Flag(result, "replicateable"),
                queryable = Flag(result, "queryable"),
                deletable = Flag(result, "deletable"),
                updateable = Flag(result, "updateable")
            };
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Posts the call with (name, value) arguments and, but for login, the session header;
        /// returns the result element (null if none). A fault throws with its faultstring.
        /// </summary>
        private XmlElement Send(string call, params string[] arguments)
        {
            XNamespace env = EnvelopeNamespace;
            XNamespace partner = PartnerNamespace;
            XElement content = new XElement(partner + call);
            for (int i = 0; i < arguments.Length; i += 2)
            {
                content.Add(new XElement(partner + arguments[i], arguments[i + 1]));
            }
            // Every call other than login reads SessionHeaderValue.sessionId here, so the header
            // must be set beforehand. The generated proxy instead leaves a null header out of the
            // request.
            XElement header = call == "login" ? null : new XElement(env + "Header",
                new XElement(partner + "SessionHeader", new XElement(partner + "sessionId", SessionHeaderValue.sessionId)));
            XElement envelope = new XElement(env + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", env), header, new XElement(env + "Body", content));
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Url);
            request.Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml");
            request.Headers.Add("SOAPAction", "\"\"");
            XmlDocument response = new XmlDocument();
            using (HttpResponseMessage message = s_Http.Send(request))
            {
                response.Load(message.Content.ReadAsStream());
            }
            XmlElement body = (XmlElement)response.GetElementsByTagName("Body", EnvelopeNamespace)[0];
            XmlElement fault = body["Fault", EnvelopeNamespace];
            if (fault != null)
            {
                // A SOAP fault becomes an InvalidOperationException carrying the faultstring in
                // this stub. The generated proxy, built on SoapHttpClientProtocol, throws
                // SoapException instead.
                throw new InvalidOperationException(fault["faultstring"].InnerText);
            }
            return body.FirstChild["result", PartnerNamespace];
        }

        private static string Text(XmlElement parent, string name)
        {
            XmlElement element = parent[name, PartnerNamespace];
            return element == null ? null : element.InnerText;
        }

        private static bool Flag(XmlElement parent, string name)
        {
            return Text(parent, name) == "true";
        }

        private static int Number(XmlElement parent, string name)
        {
            return int.Parse(Text(parent, name));
        }

        /// <summary>
        /// In each record the first type and Id elements fill type and Id; every other element
        /// (the queried fields, Id again if queried) goes to Any.
        /// </summary>
        private static QueryResult ToQueryResult(XmlElement result)
        {
            List<sObject> records = new List<sObject>();
            foreach (XmlElement r in result.GetElementsByTagName("records", PartnerNamespace))
            {
                sObject record = new sObject();
                List<XmlElement> any = new List<XmlElement>();
                foreach (XmlElement e in r.SelectNodes("*"))
                {
                    if (record.type == null && e.LocalName == "type")
                    {
                        record.type = e.InnerText;
                    }
                    else if (record.Id == null && e.LocalName == "Id")
                    {
                        record.Id = e.InnerText;
                    }
                    else
                    {
                        any.Add(e);
                    }
                }
                record.Any = any.ToArray();
                records.Add(record);
            }
            string locator = Text(result, "queryLocator");
            return new QueryResult
            {
                done = Flag(result, "done"),
                queryLocator = String.IsNullOrEmpty(locator) ? null : locator,
                records = records.ToArray(),
                size = Number(result, "size")
            };
        }
    }
}
