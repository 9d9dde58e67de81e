/*
 * Finds, adds and removes https bindings on one named IIS site held by a ServerManager, and picks
 * a free SSL port across all sites. Edits to the site's bindings are only marked dirty, and
 * nothing is written until Update calls CommitChanges. Callers must therefore call Update after
 * AddHttpsBinding or RemoveHttpsBinding. HttpsBindingExists and AddHttpsBinding share one search
 * routine that either reports on a binding or creates one.
 */
using System;
using System.Linq;
using Microsoft.Web.Administration;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    /// <summary>
    /// A helper class for managing "https" bindings for a Web application.
    /// </summary>
    internal class HttpsBindingHelper
    {
        private readonly ServerManager _serverManager;
        private readonly Site _site;
        /// <summary>
        /// Set by any binding edit and cleared after the commit in Update.
        /// </summary>
        private bool _isDirty;

        public HttpsBindingHelper(ServerManager serverManager, string siteName)
        {
            _serverManager = serverManager;
            // The site is resolved once, here. A missing name makes the constructor throw, so
            // later members can assume _site is set.
            _site = GetSite(siteName);

            if (_site == null)
            {
                throw new InvalidOperationException(string.Format("Site '{0}' does not exist.", siteName));
            }
        }

        private void SetDirty()
        {
            _isDirty = true;
        }

        public void Update()
        {
            if (_isDirty)
            {
                // When nothing changed, no commit is made and no configuration is written.
                _serverManager.CommitChanges();
                _isDirty = false;
            }
        }

        private Site GetSite(string siteName)
        {
            return _serverManager.Sites[siteName];
        }

        /// <summary>
        /// Port -1 means any https binding counts; any other value matches only a binding on that
        /// exact port.
        /// </summary>
        public bool HttpsBindingExists(int port = -1)
        {
            return EnsureHttpsBinding(true, port);
        }

        public void AddHttpsBinding(int port)
        {
            EnsureHttpsBinding(false, port);
        }

        /// <summary>
        /// With check true this only reports whether a matching binding exists; with check false it
        /// creates one when none is found and then always returns true.
        /// </summary>
        private bool EnsureHttpsBinding(bool check, int port)
        {
            Binding httpsBinding = null;

            // Any binding with the https protocol will do
            foreach (Binding binding in this._site.Bindings)
            {
                if (String.Equals(binding.Protocol, "https", StringComparison.OrdinalIgnoreCase))
                {
                    if (port != -1)
                    {
                        // Only IP/port/host bindings are parsed for a port, so other https
                        // bindings never match a specific port.
                        if (binding.IsIPPortHostBinding)
                        {
                            //localhost only:44300
                            if (port == BindingUtility.GetPortFromBinding(binding.BindingInformation))
                            {
                                httpsBinding = binding;
                                break;
                            }
                        }
                    }
                    else
                    {
                        httpsBinding = binding;
                        break;
                    }
                }
            }

            if (httpsBinding == null)
            {
                if (!check)
                {
                    CreateHttpsBinding(port);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        private void CreateHttpsBinding(int port)
        {
            // Sets this metadata flag on the server manager before the bindings are changed.
            _serverManager.SetMetadata("DisableBindingMangement", true);

            if (_site != null)
            {
                var bindings = this._site.Bindings;
                // The new element comes from the site's own collection and is added only after its
                // protocol and binding information are set.
                var httpsBinding = bindings.CreateElement();
                httpsBinding.Protocol = "https";

                //create Port
                httpsBinding.BindingInformation = string.Format("*:{0}:localhost", port.ToString());
                // Binding information follows the IIS ip:port:host form; for example, port 44301
                // gives "*:44301:localhost".
                bindings.Add(httpsBinding);
            }
            // The change stays pending until Update commits it.
            SetDirty();

        }

        public static int GenerateSSLPort(ServerManager serverManager)
        {
            int iLocalHostPort = 44300;
            try
            {
                //VisualStudio Development Server occupies 44300-44399 ports
                const int lStartLocalHostPort = 44300;
                // Nine candidates, 44300 through 44308, are tried in order. For example, if https
                // bindings already use 44300 and 44301, the first unused candidate is 44302. If
                // all nine are taken, Except yields nothing and DefaultIfEmpty supplies 44300.
                const int lLocalHostPortRange = 9;

                // Find a port that is not in use
                var httpsBindingPorts = from site in serverManager.Sites
                                        from binding in site.Bindings
                                        where String.Equals(binding.Protocol, "https", StringComparison.OrdinalIgnoreCase)
                                        select new
                                        {
                                            site = site,
                                            binding = binding,
                                            //Port *:44300:localhost
                                            Port = Convert.ToInt32(binding.BindingInformation.Split(':')[1])
                                        };
                //Setting the default value to 44300 if the Queryable does not return a value
                iLocalHostPort = Enumerable.Range(lStartLocalHostPort, lLocalHostPortRange).Except(
                                                          httpsBindingPorts.Select(item => item.Port)).DefaultIfEmpty(44300).First();

            }
            catch
            {
                // Any failure while scanning, such as a binding whose second field is not a
                // number, falls back to 44300.
                iLocalHostPort = 44300;
            }
            return iLocalHostPort;
        }

        public void RemoveHttpsBinding()
        {
            // ToList takes a snapshot of the collection, so deleting elements does not disturb the
            // loop.
            foreach (Binding binding in this._site.Bindings.ToList())
            {
                if (binding.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase))
                {
                    binding.Delete();
                }
            }
            // The site is marked dirty even when no https binding was found, so the next Update
            // still commits.
            SetDirty();
        }
    }
}
