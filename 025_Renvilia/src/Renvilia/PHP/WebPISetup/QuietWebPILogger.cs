/*
 * A logger that discards every message; WebPIHelper uses it when no logger is given.
 */
namespace Renvilia.PHP.WebPISetup
{
    class QuietWebPILogger : IWebPILogger
    {
        public void LogMessage(string line)
        {

        }
    }
}
