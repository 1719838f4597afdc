// Stand-in for Salesforce's SOQL engine: the query forms this project sends, run on an org's records.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SalesforceStandIn
{
    /// <summary>
    /// Matching records' Ids and values as partner-API text (null = null); Next: next page's start.
    /// </summary>
    public class SoqlResult
    {
        public string ObjectName;
        public int Next;
        public bool IsCount;
        public List<OrgField> Fields = new List<OrgField>();
        public List<string> Names = new List<string>();
        public List<string> Ids = new List<string>();
        public List<string[]> Rows = new List<string[]>();
    }

    public static class Soql
    {
        /// <summary>
        /// Only a field list or count() from one object with at most one comparison is accepted;
        /// SOQL's AND, OR, LIKE, IN, ORDER BY and LIMIT give MALFORMED_QUERY here.
        /// </summary>
        private static readonly Regex s_Query = new Regex(@"^\s*select\s+(?<f>.+?)\s+from\s+(?<o>\w+)(\s+where\s+(?<w>\w+)\s*(?<op>[!<>]?=|[<>])\s*(?<v>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Runs select fields|count() from object [where field op literal] under the org's lock.
        /// </summary>
        public static SoqlResult Run(Org org, string soql)
        {
            Match m = s_Query.Match(soql);
            if (!m.Success)
            {
                throw new FaultException("MALFORMED_QUERY", String.Format("MALFORMED_QUERY: unexpected token in '{0}'", soql));
            }
            OrgObject obj = org.Find(m.Groups["o"].Value);
            if (obj == null)
            {
                throw new FaultException("INVALID_TYPE", String.Format("INVALID_TYPE: sObject type '{0}' is not supported.", m.Groups["o"].Value));
            }
            SoqlResult result = new SoqlResult { ObjectName = obj.Name };
            string list = m.Groups["f"].Value.Trim();
            result.IsCount = list.Equals("count()", StringComparison.OrdinalIgnoreCase);
            foreach (string name in result.IsCount ? new string[0] : list.Split(','))
            {
                result.Names.Add(name.Trim());
                result.Fields.Add(Field(obj, name.Trim()));
            }
            OrgField where = m.Groups["w"].Success ? Field(obj, m.Groups["w"].Value) : null;
            // A literal null stays the text null for text fields and fails to parse for other
            // types, so it never picks records with empty fields as SOQL's = null does.
            object literal = where == null ? null : Literal(where, m.Groups["v"].Value);
            foreach (JsonObject record in obj.Records)
            {
                object value = where == null ? null : Value(where, Text(record[where.Name]));
                // Text compares ordinally, so case counts here, while SOQL comparisons on text
                // fields ignore case.
                int c = value == null ? 0 : value is string ? String.CompareOrdinal((string)value, (string)literal) : ((IComparable)value).CompareTo(literal);
                string op = m.Groups["op"].Value;
                if (where == null || value != null && (op == "!=" ? c != 0 : op.Contains('=') && c == 0 || op[0] == '<' && c < 0 || op[0] == '>' && c > 0))
                {
                    result.Ids.Add(Text(record["Id"]));
                    result.Rows.Add(result.Fields.ConvertAll(f => Format(f, Text(record[f.Name]))).ToArray());
                }
            }
            return result;
        }

        private static OrgField Field(OrgObject obj, string name)
        {
            OrgField field = obj.Fields.Find(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (field == null)
            {
                throw new FaultException("INVALID_FIELD", String.Format("INVALID_FIELD: No such column '{0}' on entity '{1}'.", name, obj.Name));
            }
            return field;
        }

        private static object Literal(OrgField field, string text)
        {
            try
            {
                return Value(field, text.Trim('\''));
            }
            catch (FormatException)
            {
                throw new FaultException("MALFORMED_QUERY", String.Format("MALFORMED_QUERY: value {0} does not fit field {1}", text, field.Name));
            }
        }

        private static string Text(JsonNode node)
        {
            return node == null ? null : node.GetValueKind() == JsonValueKind.String ? node.Deserialize<string>() : node.ToJsonString();
        }

        /// <summary>
        /// The text as a value of the field's type; datetimes as UTC instants.
        /// </summary>
        private static object Value(OrgField field, string text)
        {
            switch (text == null ? null : field.Type)
            {
                case null:
                    return null;
                case "date": case "datetime":
                    return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;
                case "boolean":
                    return bool.Parse(text);
                case "int": case "double": case "currency": case "percent":
                    return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                default:
                    return text;
            }
        }

        private static string Format(OrgField field, string text)
        {
            object value = Value(field, text);
            if (value is DateTime)
            {
                return ((DateTime)value).ToString(field.Type == "date" ? "yyyy-MM-dd" : "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
            }
            return value is decimal ? ((decimal)value).ToString(CultureInfo.InvariantCulture) : value is bool ? text.ToLowerInvariant() : (string)value;
        }
    }
}
