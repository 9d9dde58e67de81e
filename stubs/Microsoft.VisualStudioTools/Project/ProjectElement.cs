// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: a project item of the MSBuild project file, written from the PHP project package's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using MSBuild = Microsoft.Build.Evaluation;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>
    /// An item of the project file (or a virtual one, kept in memory only, for nodes that are not
    /// in the project file): item type, include and metadata.
    /// </summary>
    public class ProjectElement
    {
        private readonly ProjectNode _project;
        private MSBuild.ProjectItem _item;
        private readonly Dictionary<string, string> _virtualMetadata;
        private string _virtualItemType;

        public ProjectElement(ProjectNode project, MSBuild.ProjectItem item)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _item = item ?? throw new ArgumentNullException(nameof(item));
        }

        /// <summary>A virtual element: not written to the project file.</summary>
        public ProjectElement(ProjectNode project, string include, string itemType)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _virtualMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Include"] = include };
            _virtualItemType = itemType;
        }

        public MSBuild.ProjectItem Item => _item;

        public bool IsVirtual => _item == null;

        /// <summary>Excluded items are shown in the tree but are not in the project file.</summary>
        public bool IsExcluded { get; set; }

        public string ItemTypeName
        {
            get => _item != null ? _item.ItemType : _virtualItemType;
            set
            {
                if (_item != null)
                {
                    _item.ItemType = value;
                    _project.SetProjectFileDirty(true);
                }
                else
                {
                    _virtualItemType = value;
                }
            }
        }

        public string Include => GetMetadata("Include");

        /// <summary>
        /// The metadata value, or the evaluated include for "Include"; an empty string when the
        /// item has no such metadata.
        /// </summary>
        public string GetMetadata(string attributeName)
        {
            if (_item == null)
            {
                return _virtualMetadata.TryGetValue(attributeName, out var v) ? v : string.Empty;
            }
            if (string.Equals(attributeName, "Include", StringComparison.OrdinalIgnoreCase))
            {
                return _item.EvaluatedInclude;
            }
            return _item.GetMetadataValue(attributeName);
        }

        /// <summary>Sets the metadata; a null or empty value removes it.</summary>
        public void SetMetadata(string attributeName, string attributeValue)
        {
            if (_item == null)
            {
                if (string.IsNullOrEmpty(attributeValue)) _virtualMetadata.Remove(attributeName);
                else _virtualMetadata[attributeName] = attributeValue;
                return;
            }
            if (string.Equals(attributeName, "Include", StringComparison.OrdinalIgnoreCase))
            {
                _item.Rename(attributeValue);
            }
            else if (string.IsNullOrEmpty(attributeValue))
            {
                _item.RemoveMetadata(attributeName);
            }
            else
            {
                _item.SetMetadataValue(attributeName, attributeValue);
            }
            _project.SetProjectFileDirty(true);
        }

        public IEnumerable<string> MetadataNames
            => _item != null ? _item.Metadata.Select(m => m.Name) : _virtualMetadata.Keys;

        /// <summary>Removes the item from the project file.</summary>
        public void RemoveFromProjectFile()
        {
            if (_item != null && _project.BuildProject != null)
            {
                _project.BuildProject.RemoveItem(_item);
                _item = null;
                _project.SetProjectFileDirty(true);
            }
        }
    }
}
