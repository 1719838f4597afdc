// Stand-in for Salesforce's partner SOAP API 25.0: login, logout, query, queryMore, describeSObject.
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace SalesforceStandIn
{
    internal partial class Server
    {
        private static readonly XNamespace Env = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace P = "urn:partner.soap.sforce.com";
        private static readonly XNamespace Sf = "urn:sobject.partner.soap.sforce.com";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Answers one SOAP call; a fault goes back with HTTP 500.
        /// </summary>
        public async Task Soap(HttpContext c)
        {
            XElement envelope = await XElement.LoadAsync(c.Request.Body, LoadOptions.None, c.RequestAborted);
            XElement body;
            try
            {
                lock (m_Org)
                {
                    body = Call(c, envelope);
                }
            }
            catch (FaultException e)
            {
                c.Response.StatusCode = 500;
                body = new XElement(Env + "Fault", new XElement("faultcode", "sf:" + e.Code), new XElement("faultstring", e.Message));
            }
            await c.Response.WriteAsync(new XElement(Env + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", Env), new XAttribute("xmlns", P),
                new XAttribute(XNamespace.Xmlns + "sf", Sf), new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XElement(Env + "Body", body)).ToString(SaveOptions.DisableFormatting));
        }

        private XElement Call(HttpContext c, XElement envelope)
        {
            XElement call = envelope.Element(Env + "Body").Elements().First();
            string name = call.Name.LocalName;
            string argument = (string)call.Elements().FirstOrDefault();
            if (name == "login")
            {
                // The password must match exactly; Salesforce also accepts the password with the
                // user's security token appended.
                if (!m_Org.Users.Exists(u => u.Username == (string)call.Element(P + "username") && u.Password == (string)call.Element(P + "password")))
                {
                    throw new FaultException("INVALID_LOGIN", "INVALID_LOGIN: Invalid username, password, security token; or user locked out.");
                }
                string session = m_Org.Id + "!" + Guid.NewGuid().ToString("N");
                m_Sessions.Add(session);
                return Result(name, E("serverUrl", String.Format("https://{0}/services/Soap/u/25.0/{1}", c.Request.Host, m_Org.Id)), E("sessionId", session));
            }
            string sessionId = (string)envelope.Descendants(P + "sessionId").FirstOrDefault();
            if (!m_Sessions.Contains(sessionId))
            {
                throw new FaultException("INVALID_SESSION_ID", "INVALID_SESSION_ID: Invalid Session ID found in SessionHeader: Illegal Session");
            }
            SoqlResult cursor;
            switch (name)
            {
                case "logout":
                    m_Sessions.Remove(sessionId);
                    return E("logoutResponse", null);
                case "query":
                    return Page(name, Soql.Run(m_Org, argument));
                case "queryMore":
                    m_Cursors.Remove(argument, out cursor);
                    return Page(name, cursor);
                case "describeSObject":
                    OrgObject o = m_Org.Find(argument) ?? throw new FaultException("INVALID_TYPE", String.Format("INVALID_TYPE: sObject type '{0}' is not supported.", argument));
                    // The describe result carries only these properties; Salesforce's
                    // describeSObject returns many more, such as labels, nillability and child
                    // relationships.
                    return Result(name, E("deletable", o.Deletable), o.Fields.Select(f => E("fields", new object[] { E("length", f.Length), E("name", f.Name),
                        f.PicklistValues.Select(v => E("picklistValues", new[] { E("active", true), E("value", v) })), E("precision", f.Precision),
                        E("restrictedPicklist", f.RestrictedPicklist), E("scale", f.Scale), E("type", f.Type) })),
                        E("name", o.Name), E("queryable", o.Queryable), E("replicateable", o.Replicateable), E("updateable", o.Updateable));
                default:
                    throw new FaultException("INVALID_OPERATION", "INVALID_OPERATION: " + name);
            }
        }

        private static XElement E(string name, object content)
        {
            return new XElement(P + name, content);
        }

        private static XElement Result(string call, params object[] content)
        {
            return E(call + "Response", E("result", content));
        }

        /// <summary>
        /// At most 200 records from r.Next on, and a locator for the rest unless done.
        /// </summary>
        private XElement Page(string call, SoqlResult r)
        {
            int start = r.Next;
            // A page holds at most 200 records whatever batch size the caller asks for;
            // Salesforce's partner API defaults to 500 and follows the QueryOptions header.
            r.Next = r.IsCount ? start : Math.Min(start + 200, r.Rows.Count);
            string locator = r.Next < r.Rows.Count && !r.IsCount ? NextId("01g") : null;
            if (locator != null)
            {
                m_Cursors[locator] = r;
            }
            return Result(call, E("done", locator == null), Value(P + "queryLocator", locator),
                Enumerable.Range(start, r.Next - start).Select(i => E("records", new object[] { new XAttribute(Xsi + "type", "sf:sObject"),
                    new XElement(Sf + "type", r.ObjectName), Value(Sf + "Id", r.Ids[i]), r.Fields.Select((f, j) => Value(Sf + f.Name, r.Rows[i][j])) })),
                E("size", r.Rows.Count));
        }

        private static XElement Value(XName name, string text)
        {
            return text == null ? new XElement(name, new XAttribute(Xsi + "nil", true)) : new XElement(name, text);
        }
    }
}
