/*
 * Returns a connection only after logging it in, so its session properties work at once; a failed
 * login throws out of Build.
 */
namespace Dalsanix.Salesforce.Tools
{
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
