using System;
using Microsoft.Web.Administration;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    class BindingUtility
    {
        /// <summary>
        /// Expects "ip:port:host", for example "*:44300:localhost". With fewer than three parts,
        /// all outputs stay empty.
        /// </summary>
        public static void ParseIPInfoFromBindingInformation(string bindingInformation, out string ipAddress, out string port, out string hostHeader)
        {
            ipAddress = String.Empty;
            port = String.Empty;
            hostHeader = String.Empty;

            string[] tokens = bindingInformation.Split(':');

            if (tokens.Length == 3)
            {
                ipAddress = tokens[0];
                port = tokens[1];
                hostHeader = tokens[2];
            }
            else if (tokens.Length > 2)
            {
                // only take the last part as the important information so that we don't
                // get tricked by ipv6 address formats (comma seperated vs the IIS way
                // of : seperators) or urls with leading protocols and : in them

                int hostAndPortIndex = bindingInformation.LastIndexOf(':');
                // For "::1:8080:localhost" this gives ipAddress "::1", port "8080" and host
                // "localhost".
                int ipAddressIndex = bindingInformation.Substring(0, hostAndPortIndex).LastIndexOf(':');
                ipAddress = bindingInformation.Substring(0, ipAddressIndex);
                port = tokens[tokens.Length - 2];
                hostHeader = tokens[tokens.Length - 1];
            }
        }

        public static int GetPortFromBinding(string bindingInformation)
        {
            string ipAddresss, port, hostHeader;
            ParseIPInfoFromBindingInformation(bindingInformation, out ipAddresss, out port, out hostHeader);
            int value;
            // An empty or non-numeric port yields -1, the same value HttpsBindingExists treats as
            // "any port".
            if (!Int32.TryParse(port, out value))
            {
                value = -1;
            }

            //translate port into value
            return value;
        }
    }
}
