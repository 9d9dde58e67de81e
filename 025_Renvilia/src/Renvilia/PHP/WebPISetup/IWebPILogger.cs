namespace Renvilia.PHP.WebPISetup
{
    /// <summary>
    /// Receives the progress lines of a WebPI installation.
    /// </summary>
    public interface IWebPILogger
    {
        void LogMessage(string line);
    }
}
