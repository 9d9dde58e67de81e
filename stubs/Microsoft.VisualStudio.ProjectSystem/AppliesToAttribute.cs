// Stand-in for the project system core (Microsoft.VisualStudio.ProjectSystem), which no registry serves.
using System;
using System.ComponentModel.Composition;

namespace Microsoft.VisualStudio.ProjectSystem
{
    /// <summary>
    /// MEF metadata: the project capabilities expression a part applies to.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class AppliesToAttribute : Attribute
    {
        public AppliesToAttribute(string appliesTo)
        {
            AppliesTo = appliesTo;
        }

        public string AppliesTo { get; }
    }
}
