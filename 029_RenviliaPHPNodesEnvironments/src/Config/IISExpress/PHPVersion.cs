using System.Collections.Generic;

namespace Renvilia.PHP.Config.IISExpress
{
    /// <summary>
    /// A PHP registered with the web server: its handler, version and executable.
    /// </summary>
    public sealed class PHPVersion
    {
        public PHPVersion(string handlerName, string version, string scriptProcessor)
        {
            HandlerName = handlerName;
            Version = version;
            ScriptProcessor = scriptProcessor;
        }

        public string HandlerName { get; }

        public string Version { get; }

        /// <summary>
        /// Path of php-cgi.exe.
        /// </summary>
        public string ScriptProcessor { get; }

        public override string ToString() => HandlerName + " (" + Version + ")";
    }

    /// <summary>
    /// How the web server runs PHP.
    /// </summary>
    public enum PHPRegistrationType
    {
        None,
        Cgi,
        Isapi,
        FastCgi,
    }

    /// <summary>
    /// The PHP that the web server uses for a site (its first <c>*.php</c> handler).
    /// </summary>
    public sealed class PHPConfigInfo
    {
        public string HandlerName { get; set; }

        public PHPRegistrationType RegistrationType { get; set; }

        /// <summary>
        /// Path of the PHP executable.
        /// </summary>
        public string Executable { get; set; }

        public string Version { get; set; }

        public string PHPIniFilePath { get; set; }
    }

    /// <summary>
    /// A list handed out by the config helper.
    /// </summary>
    public sealed class RemoteObjectCollection<T> : List<T>
    {
        public RemoteObjectCollection(IEnumerable<T> items)
            : base(items)
        {
        }
    }
}
