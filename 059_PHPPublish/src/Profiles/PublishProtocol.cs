namespace PHP.Publish
{
    /// <summary>
    /// Transport of a publish profile; the names are the ones written as "WebPublishMethod".
    /// </summary>
    public enum PublishProtocol
    {
        FileSystem,
        FTP,
    }
}
