// Stand-in for a Salesforce org's data: users, object descriptions and records, read from JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SalesforceStandIn
{
    /// <summary>
    /// One org; the server locks on it around every request.
    /// </summary>
    public class Org
    {
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { IncludeFields = true };

        public string Id = "00D000000000001AAA";
        public List<OrgUser> Users = new List<OrgUser>();
        public List<OrgObject> Objects = new List<OrgObject>();

        public static Org Load(string path)
        {
            return JsonSerializer.Deserialize<Org>(File.ReadAllText(path), JsonOptions);
        }

        public OrgObject Find(string name)
        {
            return Objects.Find(o => String.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class OrgUser
    {
        public string Username;
        public string Password;
    }

    /// <summary>
    /// Records are keyed by declared field name; datetimes as ISO 8601 text with an offset.
    /// </summary>
    public class OrgObject
    {
        public string Name;
        public bool Replicateable = true;
        public bool Queryable = true;
        public bool Deletable = true;
        public bool Updateable = true;
        public List<OrgField> Fields = new List<OrgField>();
        public List<JsonObject> Records = new List<JsonObject>();
    }

    public class OrgField
    {
        public string Name;
        public string Type;
        public int Length;
        public int Precision;
        public int Scale;
        public bool RestrictedPicklist;
        public List<string> PicklistValues = new List<string>();
    }

    /// <summary>
    /// A failed call: Code is the fault or exception code, Message the text sent back.
    /// </summary>
    public class FaultException : Exception
    {
        public FaultException(string code, string message)
            : base(message)
        {
            Code = code;
        }

        public readonly string Code;
    }
}
