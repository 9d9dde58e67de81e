// Stand-in for Microsoft.Web.Administration: only the members that the project calls, over the XML of the config file.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1,
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem = 0,
        LocalService = 1,
        NetworkService = 2,
        SpecificUser = 3,
        ApplicationPoolIdentity = 4,
    }

    public sealed class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement element) : base(element, "add") { }

        internal override ApplicationPool CreateItem(XElement element) => new ApplicationPool(element);

        public ApplicationPool this[string name] => this.FirstOrDefault(pool => string.Equals(pool.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An application pool; a value it does not set is the server's default.
    /// </summary>
    public sealed class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element) { }

        public string Name { get => GetString("name"); set => SetAttributeValue("name", value); }

        /// <summary>
        /// Unset values get the fixed defaults written here; values under applicationPoolDefaults
        /// in the file are not applied, as the real class would apply them.
        /// </summary>
        public string ManagedRuntimeVersion { get => GetString("managedRuntimeVersion", "v4.0"); set => SetAttributeValue("managedRuntimeVersion", value); }

        public ManagedPipelineMode ManagedPipelineMode { get => GetEnum("managedPipelineMode", ManagedPipelineMode.Integrated); set => SetAttributeValue("managedPipelineMode", value); }

        public bool AutoStart { get => GetBool("autoStart", true); set => SetAttributeValue("autoStart", value); }

        /// <summary>
        /// Even reading adds a missing processModel child, which a later commit saves; the real
        /// class adds nothing by reading.
        /// </summary>
        public ApplicationPoolProcessModel ProcessModel => new ApplicationPoolProcessModel(GetOrAddChild("processModel"));
    }

    public sealed class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XElement element) : base(element) { }

        public ProcessModelIdentityType IdentityType { get => GetEnum("identityType", ProcessModelIdentityType.ApplicationPoolIdentity); set => SetAttributeValue("identityType", value); }

        public string UserName { get => GetString("userName"); set => SetAttributeValue("userName", value); }
    }
}
