/*
 * Models the iisSettings section of launch settings as JSON-serializable classes with value
 * equality. IISSettings holds two authentication flags and optional bindings for IIS and IIS
 * Express; each ServerBinding pairs an application URL with an SSL port. Equals and GetHashCode
 * compare content, and Clone goes through the copy constructor to give a copy whose bindings are
 * new objects.
 */
using Newtonsoft.Json;
using System;

namespace Renvilia.VisualStudio.ProjectSystem.IISSettings
{
    /// <summary>
    /// Under OptIn only members marked JsonProperty are read or written.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class ServerBinding : IServerBinding
    {
        [JsonProperty(PropertyName = "applicationUrl")]
        public string ApplicationUrl { get; set; }

        [JsonProperty(PropertyName = "sslPort")]
        public int SSLPort { get; set; }


        public override bool Equals(object obj)
        {
            var other = obj as ServerBinding;
            if (other == null)
                return false;

            return this.SSLPort == other.SSLPort
                && string.Equals(this.ApplicationUrl, other.ApplicationUrl, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            // A null URL contributes 0, so a binding with only sslPort 44300 hashes to
            // 44300.GetHashCode(), which is 44300.
            return SSLPort.GetHashCode() ^ (ApplicationUrl == null ? 0 : ApplicationUrl.GetHashCode());
        }
    }

    /// <summary>
    /// Serializable representation of the `iisSettings` section in launchSettings.json.
    /// </summary>
    // { "iisSettings": { "windowsAuthentication": "false", "anonymousAuthentication": "true", "iisExpress": { "applicationUrl": "http://localhost:7623/"} }
    [JsonObject(MemberSerialization.OptIn)]
    internal class IISSettings : IIISSettings, ICloneable
    {
        public const bool DefaultAnonymousAuth = true;
        /// <summary>
        /// Matches the default of bool, so WindowsAuthentication needs no initializer, while
        /// AnonymousAuthentication starts true, including when the JSON leaves that property out.
        /// </summary>
        public const bool DefaultWindowsAuth = false;

        [JsonProperty(PropertyName = "windowsAuthentication")]
        public bool WindowsAuthentication { get; set; }

        [JsonProperty(PropertyName = "anonymousAuthentication")]
        public bool AnonymousAuthentication { get; set; } = DefaultAnonymousAuth;

        [JsonProperty(PropertyName = "iis")]
        public ServerBinding IISServerBinding { get; set; }

        [JsonProperty(PropertyName = "iisExpress")]
        public ServerBinding IISExpressServerBinding { get; set; }

        // IIISSettings
        public IServerBinding IISBinding => this.IISServerBinding;
        /// <summary>
        /// Neither interface view carries JsonProperty, so under OptIn they are not written to
        /// JSON; they return the same objects as the serialized properties.
        /// </summary>
        public IServerBinding IISExpressBinding => this.IISExpressServerBinding;

        public IISSettings()
        {
        }

        /// <summary>
        /// Copies the flags and builds new ServerBinding objects instead of sharing the source's,
        /// so edits to the copy leave the source unchanged; a null binding stays null.
        /// </summary>
        public IISSettings(Renvilia.VisualStudio.ProjectSystem.IISSettings.IISSettings settings)
        {
            WindowsAuthentication = settings.WindowsAuthentication;
            AnonymousAuthentication = settings.AnonymousAuthentication;

            if (settings.IISBinding != null)
            {
                IISServerBinding = new ServerBinding
                {
                    ApplicationUrl = settings.IISServerBinding.ApplicationUrl,
                    SSLPort = settings.IISServerBinding.SSLPort
                };
            }

            if (settings.IISExpressServerBinding != null)
            {
                IISExpressServerBinding = new ServerBinding
                {
                    ApplicationUrl = settings.IISExpressServerBinding.ApplicationUrl,
                    SSLPort = settings.IISExpressServerBinding.SSLPort
                };
            }
        }

        public object Clone()
        {
            return new Renvilia.VisualStudio.ProjectSystem.IISSettings.IISSettings(this);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Renvilia.VisualStudio.ProjectSystem.IISSettings.IISSettings;
            if (other == null)
                return false;

            // Bindings count as equal when both are null or their Equals agrees, so a missing
            // binding differs from an empty one.
            return this.WindowsAuthentication == other.WindowsAuthentication
                && this.AnonymousAuthentication == other.AnonymousAuthentication
                && (IISExpressServerBinding == null ? other.IISExpressServerBinding == null : IISExpressServerBinding.Equals(other.IISExpressServerBinding))
                && (IISServerBinding == null ? other.IISServerBinding == null : IISServerBinding.Equals(other.IISServerBinding));
        }

        public override int GetHashCode()
        {
            return WindowsAuthentication.GetHashCode()
                ^ AnonymousAuthentication.GetHashCode()
                ^ (IISExpressServerBinding == null ? 0 : IISExpressServerBinding.GetHashCode())
                ^ (IISServerBinding == null ? 0 : IISServerBinding.GetHashCode());
        }
    }
}
