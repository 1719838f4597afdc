namespace Dalsanix.Salesforce.SSISDownload.SFTableOperations
{
    /// <summary>
    /// An index's data compression, with the values sys.partitions.data_compression holds.
    /// </summary>
    public enum DataCompression
    {
        None = 0,
        Row = 1,
        Page = 2
    }
}
