namespace Renvilia.PHP.WebPISetup
{
    /// <summary>
    /// Exit code of WebPiCmd.exe, passed on as it is, or one of the codes of this setup program,
    /// which are negative so that they do not meet WebPiCmd's own.
    /// </summary>
    public enum WebPiCmdReturnCodes
    {
        UnexpectedError = -1,
        NotElevated = -2,
        WebPINotAvailable = -3,
    }
}
