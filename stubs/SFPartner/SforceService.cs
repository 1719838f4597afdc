// Stand-in for the generated partner-API proxy (placeholder, filled in by the SOAP client work).
using System;

namespace Dalsanix.Salesforce.Tools.SFPartner
{
    public class SforceService : IDisposable
    {
        public SforceService()
        {
            Url = Dalsanix.SalesforceTools.Properties.Settings.Default.Dalsanix_SalesforceTools_SFPartner_SforceService;
        }

        public string Url { get; set; }
        public SessionHeader SessionHeaderValue { get; set; }
        public LoginResult login(string username, string password) { throw new NotImplementedException(); }
        public void logout() { throw new NotImplementedException(); }
        public QueryResult query(string queryString) { throw new NotImplementedException(); }
        public QueryResult queryMore(string queryLocator) { throw new NotImplementedException(); }
        public DescribeSObjectResult describeSObject(string sObjectType) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
