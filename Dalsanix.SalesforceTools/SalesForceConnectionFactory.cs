/*
 * Returns a connection that is already logged in with the given credentials. Any failure from
 * Login propagates to the caller of Build.
 */
namespace Dalsanix.SalesforceTools
{
    #region Namespaces

    using Dalsanix.Salesforce.Tools;

    #endregion

    public static class SalesForceConnectionFactory
    {
        public static ISalesForceConnection Build(string username, string password)
        {
            SFConnection connection = new SFConnection();
            connection.Login(username, password);
            return connection;
        }
    }
}
