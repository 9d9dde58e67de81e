// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: the framework's strings and the attributes that localize property grid texts by key.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>The framework's strings, by key.</summary>
    public static class SR
    {
        public const string Advanced = "Advanced";
        public const string General = "General";
        public const string Misc = "Misc";
        public const string Build = "Build";
        public const string BuildAction = "BuildAction";
        public const string BuildActionDescription = "BuildActionDescription";
        public const string CustomTool = "CustomTool";
        public const string CustomToolDescription = "CustomToolDescription";
        public const string CustomToolNamespace = "CustomToolNamespace";
        public const string CustomToolNamespaceDescription = "CustomToolNamespaceDescription";
        public const string FileName = "FileName";
        public const string FileNameDescription = "FileNameDescription";
        public const string FileProperties = "FileProperties";
        public const string FolderName = "FolderName";
        public const string FolderNameDescription = "FolderNameDescription";
        public const string FolderProperties = "FolderProperties";
        public const string FullPath = "FullPath";
        public const string FullPathDescription = "FullPathDescription";
        public const string RefName = "RefName";
        public const string RefNameDescription = "RefNameDescription";
        public const string ReferenceProperties = "ReferenceProperties";

        private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>
        {
            [Advanced] = "Advanced",
            [General] = "General",
            [Misc] = "Misc",
            [Build] = "Build",
            [BuildAction] = "Build Action",
            [BuildActionDescription] = "How the file relates to the build and deployment processes.",
            [CustomTool] = "Custom Tool",
            [CustomToolDescription] = "Specifies the tool that transforms a file at design time and places the output of that transformation into another file.",
            [CustomToolNamespace] = "Custom Tool Namespace",
            [CustomToolNamespaceDescription] = "The namespace into which the output of the custom tool is placed.",
            [FileName] = "File Name",
            [FileNameDescription] = "Name of the file or folder.",
            [FileProperties] = "File Properties",
            [FolderName] = "Folder Name",
            [FolderNameDescription] = "Name of this folder.",
            [FolderProperties] = "Folder Properties",
            [FullPath] = "Full Path",
            [FullPathDescription] = "Location of the file.",
            [RefName] = "(Name)",
            [RefNameDescription] = "Display name of the reference.",
            [ReferenceProperties] = "Reference Properties",
        };

        /// <summary>The text of the key; the key itself when there is no text for it.</summary>
        public static string GetString(string value) => s_strings.TryGetValue(value, out var text) ? text : value;

        /// <summary>
        /// The culture is ignored, so every culture gets the English text of the table here, while
        /// the framework reads its texts from resources for the given culture.
        /// </summary>
        public static string GetString(string value, CultureInfo culture) => GetString(value);

        public static string GetString(string value, params object[] args)
            => args == null || args.Length == 0 ? GetString(value) : string.Format(CultureInfo.CurrentCulture, GetString(value), args);
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class SRCategoryAttribute : System.ComponentModel.CategoryAttribute
    {
        public SRCategoryAttribute(string category) : base(category)
        {
        }

        protected override string GetLocalizedString(string value) => SR.GetString(value);
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class SRDescriptionAttribute : System.ComponentModel.DescriptionAttribute
    {
        private bool _replaced;

        public SRDescriptionAttribute(string description) : base(description)
        {
        }

        public override string Description
        {
            get
            {
                if (!_replaced)
                {
                    _replaced = true;
                    DescriptionValue = SR.GetString(base.Description);
                }
                return base.Description;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public sealed class SRDisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        private readonly string _name;

        public SRDisplayNameAttribute(string name)
        {
            _name = name;
        }

        public override string DisplayName => SR.GetString(_name);
    }
}
