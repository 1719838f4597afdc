/*
 * Holds one authenticated SOAP service session. Login creates the service, signs in, attaches the
 * returned session id as a header, and points later calls at the server URL that login returned.
 * It then takes the instance host from that URL. SFInstance and SFSession throw until Login has
 * run, while SalesForceService returns the field as it is.
 */
namespace Dalsanix.SalesforceTools
{
    #region Namespaces

    using System;
    using System.Text.RegularExpressions;
    using Dalsanix.Salesforce.Tools;
    using Dalsanix.Salesforce.Tools.SFPartner;

    #endregion

    internal sealed class SFConnection : ISalesForceConnection, IDisposable
    {
        #region Fields (3)

        private SforceService m_SFService;
        private LoginResult m_LoginResult;
        private string m_SFInstance;

        #endregion Fields

        #region Properties (3)

        /// <summary>
        /// The SF instance associated with the login credentials
        /// </summary>
        public string SFInstance
        {   
            get
            {
                AssertLoggedIn();
                return m_SFInstance;
            }
        }

        /// <summary>
        /// The SF session generated from login credentials
        /// </summary>
        public string SFSession
        {   
            get
            {
                AssertLoggedIn();
                return m_LoginResult.sessionId;
            }
        }

        public SforceService SalesForceService
        {   
            get
            {
                return m_SFService;
            }
        }
        #endregion Properties

        #region Methods (3)

        // Public Methods (2) 

        public void Login(string username, string password)
        {
            m_SFService = new SforceService();
            // This call goes to the service's default endpoint, before the URL is replaced below.
            m_LoginResult = m_SFService.login(username, password);
            // Later calls are rejected without this session header, so it must be set before the
            // service is used.
            m_SFService.SessionHeaderValue = new SessionHeader();
            m_SFService.SessionHeaderValue.sessionId = m_LoginResult.sessionId;
            m_SFService.Url = m_LoginResult.serverUrl;
            // The greedy group runs to the last "/services". If nothing matches, the group's Value
            // is an empty string.
            Regex expression = new Regex(@"https://(.*)/services");
            Match match = expression.Match(m_SFService.Url);
            m_SFInstance = match.Groups[1].Value;
        }

        public void Dispose()
        {
            m_SFService.Dispose();
        }
        
        // Private Methods (1) 

        private void AssertLoggedIn()
        {
            // Whether login has happened is judged only by the service object having been created.
            if (m_SFService == null)
            {
                throw new InvalidOperationException("Not logged in.  Must call Login() before this is available");
            }
        }

        #endregion Methods
    }
}
