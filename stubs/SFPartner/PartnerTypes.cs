// Stand-in for the generated partner-API web reference: the data types its callers use.
using System.Xml;

namespace Dalsanix.Salesforce.Tools.SFPartner
{
    public class LoginResult
    {
        public string serverUrl;
        public string sessionId;
    }

    public class SessionHeader
    {
        public string sessionId;
    }

    /// <summary>
    /// This stub's sObject has no fieldsToNull member, unlike the partner WSDL's sObject, which
    /// does.
    /// </summary>
    public class sObject
    {
        public string type;
        public string Id;
        public XmlElement[] Any;
    }

    public class QueryResult
    {
        public bool done;
        public string queryLocator;
        public sObject[] records;
        public int size;
    }

    public class PicklistEntry
    {
        public string value;
    }

    public class Field
    {
        public string name;
        public fieldType type;
        public int length;
        public int precision;
        public int scale;
        public bool restrictedPicklist;
        public PicklistEntry[] picklistValues;
    }

    public class DescribeSObjectResult
    {
        public string name;
        public Field[] fields;
        public bool replicateable;
        public bool queryable;
        public bool deletable;
        public bool updateable;
    }

    public enum fieldType
    {
        @string, picklist, multipicklist, combobox, reference, base64, boolean, currency, textarea,
        @int, @double, percent, phone, id, date, datetime, time, url, email, encryptedstring,
        datacategorygroupreference, anyType
    }
}
