/*
 * Splits an IIS binding element into protocol, address, port and host header once, in the
 * constructor, and exposes them through read-only properties; the address may be an IPv6 literal
 * that holds colons of its own.
 */
using AppHostAdminLibrary;

namespace PHP.VisualStudio.Configuration
{
    public class BindingInfo
    {
        private string _protocol;
        private string _hostHeader;
        private string _ipAddress;
        private string _port;

        public string Protocol { get { return _protocol; } }
        public string HostName { get { return _hostHeader; } }
        public string IPAddress { get { return _ipAddress; } }
        public string Port { get { return _port; } }

        public BindingInfo(IAppHostElement element)
        {
            _protocol = element.Properties["protocol"].Value.ToString();
            Parse(element.Properties["bindingInformation"].Value.ToString(), out _ipAddress, out _port, out _hostHeader);
        }

        /// <summary>
        /// Three colon-separated parts are read as address:port:host. More than three are read as
        /// the IPv6 form, where the address is everything before the second-to-last colon:
        /// "[::1]:80:" splits into five parts, giving address "[::1]", port "80" and an empty host.
        /// Fewer than three parts leave all three outputs empty.
        /// </summary>
        private static void Parse(string bindingInformation, out string ipAddress, out string port, out string hostHeader)
        {
            ipAddress = string.Empty;
            port = string.Empty;
            hostHeader = string.Empty;

            // find index positions of all delimiters. don't need to worry about
            // escaped chars here because none of the 3 fields in the binding
            // information should legitimately contain the colon.
            var delims = bindingInformation.Split(new[] { ':' });

            if (delims.Length == 3)
            {
                // standard format
                ipAddress = delims[0];
                port = delims[1];
                hostHeader = delims[2];
                return;
            }
            if (delims.Length > 2)
            {
                var v6DelimLastPos = bindingInformation.LastIndexOf(':');
                var v6DelimPos = bindingInformation.Substring(0, v6DelimLastPos).LastIndexOf(':');

                ipAddress = bindingInformation.Substring(0, v6DelimPos);
                port = delims[delims.Length - 2];
                hostHeader = delims[delims.Length - 1];
            }
        }
    }
}
