using System;
using System.Net;
namespace PHP.Project.Immutable
{
    /// <summary>
    /// PHPProjectProperties centralizes PHP project specific properties and values, their names, constants.
    /// </summary>
    public static class PHPProjectProperties
    {
        #region Port - DBGp Proxy

        /// <summary>
        /// Property keys are created from nameof, so renaming a field also changes the stored
        /// property name.
        /// </summary>
        public static Renvilia.PHP.Nodes.Project.PropertyKey<bool> DBGpProxyEnabled =
            new Renvilia.PHP.Nodes.Project.PropertyKey<bool>(nameof(DBGpProxyEnabled));

        /// <summary>
        /// Accepts 0 through 65535 inclusive; 0 passes, while negative values and values above
        /// 0xFFFF throw.
        /// </summary>
        public static void ValidatePort(decimal port)
        {
            if (port < 0 || port > 0xFFFF)
            {
                throw new ArgumentOutOfRangeException();
            }
        }
        /// <summary>
        /// Widened to decimal so a single range check serves both overloads.
        /// </summary>
        public static void ValidatePort(int port) => ValidatePort((decimal)port);

        /// <summary>
        /// A null or blank host passes validation, because ValidateHost returns early for it.
        /// </summary>
        public static Renvilia.PHP.Nodes.Project.PropertyKey<string> DBGpProxyHost =
            new Renvilia.PHP.Nodes.Project.PropertyKey<string>(nameof(DBGpProxyHost), validator: ValidateHost);

        /// <summary>
        /// The default 9001 lies inside the range enforced by ValidatePort.
        /// </summary>
        public static Renvilia.PHP.Nodes.Project.PropertyKey<int> DBGpProxyPort =
            new Renvilia.PHP.Nodes.Project.PropertyKey<int>(nameof(DBGpProxyPort), validator: ValidatePort, defaultValue: 9001);

        #endregion

        #region Validation

        /// <summary>
        /// Throws ArgumentException only for a non-blank host that is neither an IP address nor a
        /// recognised host name.
        /// </summary>
        public static void ValidateHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return;
            }

            // remove spaces
            host = host.Trim();

            // as the host is configured in local proxy, only valid IP address or host name shall by in use
            {
                // IP literals are tried first; CheckHostName then handles everything else.
                if (IPAddress.TryParse(host, out var _ip))
                {
                    // parseable as IP address
                    return;
                }

                // Unknown is the only result treated as failure, so any recognised host name type
                // is accepted.
                if (Uri.CheckHostName(host) != UriHostNameType.Unknown) // there is no UriHostNameType.Invalid
                {
                    return;
                }
            }

            throw new ArgumentException($"Host '{host}' is not a valid IP address or a valid host name.");
        }

        #endregion
    }
}
