namespace PHP.Publish.Security
{
    /// <summary>
    /// How the FTP connection is secured; stored by name in the profile ("FtpSecurity").
    /// </summary>
    public enum FtpSecurity
    {
        /// <summary>
        /// Plain FTP.
        /// </summary>
        None = 0,

        /// <summary>
        /// FTP over explicit TLS (AUTH TLS on the control connection).
        /// </summary>
        Explicit = 1,
    }
}
