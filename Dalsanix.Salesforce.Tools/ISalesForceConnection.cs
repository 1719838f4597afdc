using System;

namespace Dalsanix.Salesforce.Tools
{
    /// <summary>
    /// A logged-in partner API session; disposing it logs out.
    /// </summary>
    public interface ISalesForceConnection : IDisposable
    {
        /// <summary>
        /// The instance host (host[:port]) taken from the server URL returned at login.
        /// </summary>
        string SFInstance { get; }

        /// <summary>
        /// The session id returned at login.
        /// </summary>
        string SFSession { get; }

        SFPartner.SforceService SalesForceService { get; }
    }
}
