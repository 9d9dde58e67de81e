// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: the browse objects shown in the Properties window, written from the PHP project package's
// calls and overrides.
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>Hides a property from the automation model (it stays in the Properties window).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Method, Inherited = true)]
    public sealed class AutomationBrowsableAttribute : Attribute
    {
        public AutomationBrowsableAttribute(bool browsable)
        {
            Browsable = browsable;
        }

        public bool Browsable { get; }
    }

    /// <summary>The browse object of a node.</summary>
    [ComVisible(true)]
    public class NodeProperties : IVsBrowseObject
    {
        public NodeProperties(HierarchyNode node)
        {
            Node = node ?? throw new ArgumentNullException(nameof(node));
        }

        [Browsable(false), AutomationBrowsable(false)]
        public HierarchyNode Node { get; }

        [Browsable(false), AutomationBrowsable(false)]
        public HierarchyNode HierarchyNode => Node;

        /// <summary>The COM category under which extenders of this browse object register.</summary>
        [Browsable(false)]
        public virtual string ExtenderCATID
        {
            get
            {
                var catid = Node.ProjectMgr?.GetCATIDForType(GetType()) ?? Guid.Empty;
                return catid == Guid.Empty ? null : catid.ToString("B");
            }
        }

        /// <summary>The name shown at the top of the Properties window.</summary>
        public virtual string GetClassName() => Node.Caption;

        public int GetProjectItem(out IVsHierarchy pHier, out uint pItemid)
        {
            pHier = Node.ProjectMgr;
            pItemid = Node.ID;
            return VSConstants.S_OK;
        }
    }

    /// <summary>The browse object of the project node.</summary>
    [ComVisible(true)]
    public class ProjectNodeProperties : NodeProperties
    {
        public ProjectNodeProperties(ProjectNode node)
            : base(node)
        {
        }

        [Browsable(false)]
        public string FileName
        {
            get => Node.ProjectMgr.ProjectFile;
            // The setter discards the value, so assigning FileName leaves the project file name as
            // it was; in the managed project framework, setting this property renames the project.
            set { }
        }

        [Browsable(false)]
        public string FullPath => Node.ProjectMgr.ProjectFolder;
    }

    /// <summary>The browse object of a file.</summary>
    [ComVisible(true)]
    public class FileNodeProperties : NodeProperties
    {
        public FileNodeProperties(HierarchyNode node)
            : base(node)
        {
        }

        [SRCategory(SR.Misc), SRDisplayName(SR.FileName), SRDescription(SR.FileNameDescription)]
        public string FileName => Node.Caption;

        [SRCategory(SR.Misc), SRDisplayName(SR.FullPath), SRDescription(SR.FullPathDescription)]
        public string FullPath => Node.Url;

        /// <summary>The build action from the item type: Compile, Content or None.</summary>
        [Browsable(false)]
        public virtual VSLangProj.prjBuildAction BuildAction
        {
            get
            {
                var type = BuildActionTypeConverter.Instance.ConvertFromString(Node.ItemNode.ItemTypeName);
                return type is VSLangProj.prjBuildAction action ? action : VSLangProj.prjBuildAction.prjBuildActionContent;
            }
            set => Node.ItemNode.ItemTypeName = BuildActionTypeConverter.Instance.ConvertToString(value);
        }

        public override string GetClassName() => SR.GetString(SR.FileProperties);
    }

    /// <summary>The browse object of a file that a custom tool can generate code from.</summary>
    [ComVisible(true)]
    public class SingleFileGeneratorNodeProperties : FileNodeProperties
    {
        public SingleFileGeneratorNodeProperties(HierarchyNode node)
            : base(node)
        {
        }

        [SRCategory(SR.Advanced), SRDisplayName(SR.CustomTool), SRDescription(SR.CustomToolDescription)]
        public virtual string CustomTool
        {
            get => Node.ItemNode.GetMetadata("Generator");
            set => Node.ItemNode.SetMetadata("Generator", value);
        }

        [SRCategory(SR.Advanced), SRDisplayName(SR.CustomToolNamespace), SRDescription(SR.CustomToolNamespaceDescription)]
        public virtual string CustomToolNamespace
        {
            get => Node.ItemNode.GetMetadata("CustomToolNamespace");
            set => Node.ItemNode.SetMetadata("CustomToolNamespace", value);
        }
    }

    /// <summary>The browse object of a folder.</summary>
    [ComVisible(true)]
    public class FolderNodeProperties : NodeProperties
    {
        public FolderNodeProperties(HierarchyNode node)
            : base(node)
        {
        }

        [SRCategory(SR.Misc), SRDisplayName(SR.FolderName), SRDescription(SR.FolderNameDescription)]
        public string FolderName => Node.Caption;

        [SRCategory(SR.Misc), SRDisplayName(SR.FullPath), SRDescription(SR.FullPathDescription)]
        public string FullPath => Node.Url;

        public override string GetClassName() => SR.GetString(SR.FolderProperties);
    }

    /// <summary>The browse object of a reference.</summary>
    [ComVisible(true)]
    public class ReferenceNodeProperties : NodeProperties
    {
        public ReferenceNodeProperties(HierarchyNode node)
            : base(node)
        {
        }

        [SRCategory(SR.Misc), SRDisplayName(SR.RefName), SRDescription(SR.RefNameDescription)]
        public virtual string Name => Node.Caption;

        [SRCategory(SR.Misc), SRDisplayName(SR.FullPath), SRDescription(SR.FullPathDescription)]
        public virtual string FullPath => Node.Url;

        public override string GetClassName() => SR.GetString(SR.ReferenceProperties);
    }

    /// <summary>The browse object of a project reference.</summary>
    [ComVisible(true)]
    public class ProjectReferencesProperties : ReferenceNodeProperties
    {
        public ProjectReferencesProperties(ProjectReferenceNode node)
            : base(node)
        {
        }

        public override string FullPath => Node.Url;
    }

    /// <summary>Converts between item type names and <see cref="VSLangProj.prjBuildAction"/>.</summary>
    public class BuildActionTypeConverter : TypeConverter
    {
        public static readonly BuildActionTypeConverter Instance = new BuildActionTypeConverter();

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        /// <summary>Compile, Content and None map to their build actions; other names give null.</summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string name)
            {
                switch (name)
                {
                    case ProjectFileConstants.Compile: return VSLangProj.prjBuildAction.prjBuildActionCompile;
                    case ProjectFileConstants.Content: return VSLangProj.prjBuildAction.prjBuildActionContent;
                    case "None": return VSLangProj.prjBuildAction.prjBuildActionNone;
                    case "EmbeddedResource": return VSLangProj.prjBuildAction.prjBuildActionEmbeddedResource;
                }
                return null;
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is VSLangProj.prjBuildAction action)
            {
                switch (action)
                {
                    case VSLangProj.prjBuildAction.prjBuildActionCompile: return ProjectFileConstants.Compile;
                    case VSLangProj.prjBuildAction.prjBuildActionContent: return ProjectFileConstants.Content;
                    case VSLangProj.prjBuildAction.prjBuildActionEmbeddedResource: return "EmbeddedResource";
                    default: return "None";
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>Offers the item types of the project as the values of a string property.</summary>
    public class BuildActionStringConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => false;

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            var values = new System.Collections.Generic.List<string> { "None", ProjectFileConstants.Compile, ProjectFileConstants.Content, "EmbeddedResource" };
            if (context?.Instance is NodeProperties props && props.Node.ProjectMgr?.BuildProject != null)
            {
                foreach (var item in props.Node.ProjectMgr.BuildProject.GetItems("AvailableItemName"))
                {
                    if (!values.Contains(item.EvaluatedInclude)) values.Add(item.EvaluatedInclude);
                }
            }
            return new StandardValuesCollection(values);
        }
    }
}
