using System;

namespace Dalsanix.Salesforce.Tools
{
    /// <summary>
    /// This attribute can be used to decorate a class, signifying that it handles the conversion and
    /// commitment of a particular salesforce entity to salesforce.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SalesforceEntitiyAttribute : Attribute
    {
        /// <summary>
        /// The sObjectType string is stored as given, with no check that it names a real entity.
        /// </summary>
        public SalesforceEntitiyAttribute(string sObjectType)
        {
            this.SObjectType = sObjectType;
        }

        /// <summary>
        /// The sObjectType that should be passed to the Salesforce update call.
        /// </summary>
        public string SObjectType
        {
            get;
            set;
        }
    }

}
