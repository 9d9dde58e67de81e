using System.Threading.Tasks;

namespace Renvilia.VisualStudio.ProjectSystem.IISSettings
{
    /// <summary>
    /// The "iisSettings" section of the launch settings.
    /// </summary>
    internal interface IIISSettings
    {
        bool WindowsAuthentication { get; }

        bool AnonymousAuthentication { get; }

        IServerBinding IISBinding { get; }

        IServerBinding IISExpressBinding { get; }
    }

    /// <summary>
    /// The URL a web server serves the project at, and its SSL port (0 for none).
    /// </summary>
    internal interface IServerBinding
    {
        string ApplicationUrl { get; }

        int SSLPort { get; }
    }

    /// <summary>
    /// Finds a free SSL port for the lightweight web server.
    /// </summary>
    internal interface ISSLPortProvider
    {
        Task<int> GetAvailableSSLPortAsync(string applicationUrl);
    }
}
