/*
 * Wraps a Salesforce partner SOAP service in a logged-in session that is closed on disposal. Login
 * creates the service and signs in. It then routes later calls through the returned session id and
 * server URL, and records the host. SFInstance and SFSession throw until Login has run. Dispose
 * logs out and then disposes the service.
 */
using System;
using SFPartner = Dalsanix.Salesforce.Tools.SFPartner;

namespace Dalsanix.Salesforce.Tools
{
    internal sealed class SFConnection : ISalesForceConnection, IDisposable
    {

        private SFPartner.LoginResult m_LoginResult;
        private string m_SFInstance;
        private SFPartner.SforceService m_SFService;

        private void AssertLoggedIn()
        {
            if (m_SFService == null)
            {
                throw new InvalidOperationException("Not logged in.  Must call Login() before this is available");
            }
        }

        /// <summary>
        /// The host taken from the server URL at login.
        /// </summary>
        public string SFInstance
        {
            get
            {
                AssertLoggedIn();
                return m_SFInstance;
            }
        }


        public string SFSession
        {
            get
            {
                AssertLoggedIn();
                return m_LoginResult.sessionId;
            }
        }

        public void Login(string username, string password)
        {
            m_SFService = new SFPartner.SforceService();
            m_LoginResult = m_SFService.login(username, password);
            // Later calls are authenticated only through this header, and must go to the server
            // URL from the login result rather than the default endpoint.
            m_SFService.SessionHeaderValue = new SFPartner.SessionHeader();
            m_SFService.SessionHeaderValue.sessionId = m_LoginResult.sessionId;
            m_SFService.Url = m_LoginResult.serverUrl;

            System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"https://(.*)/services");
            System.Text.RegularExpressions.Match m = re.Match(m_SFService.Url);
            m_SFInstance = m.Groups[1].Value;
        }

        public void Dispose()
        {
            // Logout sits in try so the service is still disposed if logout throws.
            try
            {
                m_SFService.logout();
            }
            finally
            {
                m_SFService.Dispose();
            }
        }

        /// <summary>
        /// Not guarded by AssertLoggedIn, so this returns null before Login.
        /// </summary>
        public SFPartner.SforceService SalesForceService
        {
            get
            {
                return m_SFService;
            }
        }
    }
}
