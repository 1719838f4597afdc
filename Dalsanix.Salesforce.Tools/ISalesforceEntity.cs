namespace Dalsanix.Salesforce.Tools
{
    /// <summary>
    /// Marks a class whose attributed properties ExtensionMethods.ToSObject turns into an sObject.
    /// </summary>
    public interface ISalesforceEntity
    {
    }
}
