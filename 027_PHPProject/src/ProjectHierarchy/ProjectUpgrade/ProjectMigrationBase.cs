/*
 * Turns a project template file plus an item list into a new project XmlDocument. Subclasses
 * supply relative item paths and project references. CreateProjectDocument fills the template
 * placeholders, sorts items into files and folders, and upgrades referenced projects through the
 * caller's callback. It then appends Compile, Folder and ProjectReference item groups. Missing
 * items, failed upgrades and references without a GUID are logged as warnings to the shared logger
 * instead of being thrown.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PHP.Project.ProjectHierarchy.ProjectUpgrade
{
    internal abstract class ProjectMigrationBase : IOldProjectReader
    {
        /// <summary>
        /// This is the path of the source project. Its directory is the base for resolving relative
        /// item and reference paths, and it is the project named in log messages.
        /// </summary>
        protected readonly string _filename;
        protected readonly IVsUpgradeLogger _logger;

        public abstract IEnumerable<string> ItemList { get; }

        public abstract IEnumerable<string> ProjectReferences { get; }

        protected ProjectMigrationBase(string filename, IVsUpgradeLogger pLogger)
        {
            _filename = filename;
            // Without a logger a private BasicLogger is used, so later LogMessage calls need no
            // null check.
            _logger = pLogger ?? new BasicLogger();
        }

        public virtual XmlDocument CreateProjectDocument(string importProjectFile, string projectName, string runtimeVersion, Func<string, bool> projectUpgrader)
        {
            string projContent = File.ReadAllText(importProjectFile);
            string fileDirectory = Path.GetDirectoryName(_filename);
            // Placeholders are replaced as plain text before parsing; each call gives the new
            // project a fresh braced GUID.
            projContent = projContent.Replace("$safeprojectname$", projectName);
            projContent = projContent.Replace("$guid1$", Guid.NewGuid().ToString("B"));
            if (string.IsNullOrEmpty(runtimeVersion))
            {
                // Removing the whole element leaves no RuntimeVersion in the project; this only
                // matches when the template contains exactly this text.
                projContent = projContent.Replace("<RuntimeVersion>$phpVersion$</RuntimeVersion>", ""); // by default it selects the latest PHP runtime
            }
            else
            {
                projContent = projContent.Replace("$phpVersion$", runtimeVersion);
            }
            var result = new XmlDocument();
            result.LoadXml(projContent);

            //Add the items that were in the project
            var folders = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // All three sets compare case-insensitively, so paths differing only in letter case
            // count once.
            var files = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var projects = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string fileName in ItemList)
            {
                string fullFileName = Path.Combine(fileDirectory, fileName);
                bool fileExists = File.Exists(fullFileName);
                // Directory.Exists is checked only when no file exists, so an item is never
                // treated as both.
                bool directoryExists = !fileExists && Directory.Exists(fullFileName);

                if (!fileExists && !directoryExists)
                {
                    // file wasn't found (or access denied)
                    _logger.LogMessage((uint)__VSUL_ERRORLEVEL.VSUL_WARNING, this._filename, this._filename, "'" + fileName + "' was not found. The item will reference non existing location.");
                }

                // An item counts as a file if it exists as one, or if it is missing but has an
                // extension; e.g. a missing lib/a.php is a file, while a missing lib is a folder.
                // Only the immediate parent is recorded, so a/b/c.php adds a/b but not a.
                if ((fileExists || !directoryExists && Path.HasExtension(fileName)) && files.Add(fileName))
                {
                    //new file, remember its folder
                    string folder = Path.GetDirectoryName(fileName);

                    if (!string.IsNullOrEmpty(folder))
                    {
                        folders.Add(folder);
                    }
                }
                else
                {
                    //The item is a folder (or it is already processed)
                    folders.Add(fileName);
                }
            }

            foreach (var projectReference in ProjectReferences)
            {
                if (File.Exists(Path.Combine(fileDirectory, projectReference)))
                {
                    // Each existing reference is passed to the upgrade callback at most once. A
                    // false result is logged, but the reference is still written to the project
                    // below.
                    if (projects.Add(projectReference) && !projectUpgrader(projectReference))
                    {
                        _logger.LogMessage((uint)__VSUL_ERRORLEVEL.VSUL_WARNING, this._filename, projectReference, "Referenced project '" + projectReference + "' could not be upgraded. Check write access and cycling references.");
                    }
                }
                else
                {
                    _logger.LogMessage((uint)__VSUL_ERRORLEVEL.VSUL_WARNING, this._filename, this._filename, "'" + projectReference + "' was not found. The project reference was not found during migration.");
                }
            }

            // add files as Compile element in ItemGroup
            var itemGroup = result.CreateElement("ItemGroup", result.DocumentElement.NamespaceURI);
            // The Compile group is appended even when it is empty, whereas the Folder and
            // ProjectReference groups appear only when they have entries. New elements use the
            // template root's namespace URI so that they match the document.
            foreach (string fileName in files)
            {
                XmlElement file = result.CreateElement("Compile", result.DocumentElement.NamespaceURI);
                file.SetAttribute("Include", EscapeMsbuildAttrValue(fileName));
                itemGroup.AppendChild(file);
            }
            result.DocumentElement.AppendChild(itemGroup);

            // add folders as Folder element in seperate ItemGroup
            if (folders.Count > 0)
            {
                itemGroup = result.CreateElement("ItemGroup", result.DocumentElement.NamespaceURI);
                foreach (string folder in folders)
                {
                    XmlElement folderNode = result.CreateElement("Folder", result.DocumentElement.NamespaceURI);
                    folderNode.SetAttribute("Include", EscapeMsbuildAttrValue(folder));
                    itemGroup.AppendChild(folderNode);
                }
                result.DocumentElement.AppendChild(itemGroup);
            }

            if (projects.Count > 0)
            {
                itemGroup = result.CreateElement("ItemGroup", result.DocumentElement.NamespaceURI);
                foreach (string projectRef in projects)
                {
                    XmlElement projectReferenceElement = result.CreateElement("ProjectReference", result.DocumentElement.NamespaceURI);
                    projectReferenceElement.SetAttribute("Include", EscapeMsbuildAttrValue(projectRef));

                    XmlElement name = result.CreateElement("Name", result.DocumentElement.NamespaceURI);
                    name.InnerText = Path.GetFileNameWithoutExtension(projectRef);
                    // The referenced project file is read to copy its ProjectGuid. If the GUID is
                    // missing or does not parse, the Project element is left out and a warning is
                    // logged.
                    var guid = GetProjectGuid(Path.Combine(fileDirectory, projectRef));
                    if (guid != Guid.Empty)
                    {
                        XmlElement projectIdElement = result.CreateElement("Project", result.DocumentElement.NamespaceURI);
                        projectIdElement.InnerText = guid.ToString("b");
                        projectReferenceElement.AppendChild(projectIdElement);
                    }
                    else
                    {
                        _logger.LogMessage((uint)__VSUL_ERRORLEVEL.VSUL_WARNING, this._filename, projectRef, "Referenced project '" + projectRef + "' does not have a Project GUID. Readd the reference to ensure consistency.");
                    }

                    // Name is appended after the optional Project element, so that child comes
                    // first when present.
                    projectReferenceElement.AppendChild(name);

                    itemGroup.AppendChild(projectReferenceElement);
                }
                result.DocumentElement.AppendChild(itemGroup);
            }

            return result;
        }

        private static string EscapeMsbuildAttrValue(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // The % sign goes first so the % added by the later replacements is not escaped
                // again; e.g. a$b becomes a%24b, not a%2524b.
                value = value.Replace("%", "%25") // replace this first
                    .Replace("$", "%24")
                    .Replace("@", "%40");
            }

            return value;
        }

        private static XmlNode SelectProjectGuidNode(XmlElement documentElement)
        {
            // Note that we must not use HasChildNodes or XmlNodeList with XmlNode.LocalName otherwise all falls apart for non-trivial xml as used by modern VS2005 projects.
            foreach (XmlNode propertyGroup in documentElement.ChildNodes)
            {
                // Only direct PropertyGroup children of the root are searched, by qualified name,
                // and the first ProjectGuid found wins.
                if (propertyGroup.Name == "PropertyGroup")
                {
                    foreach (XmlNode node in propertyGroup.ChildNodes)
                    {
                        if (node.Name == "ProjectGuid")
                        {
                            return node;
                        }
                    }
                }
            }

            return null;
        }

        private static Guid GetProjectGuid(string filename)
        {
            var doc = new XmlDocument();
            try
            {
                // Any load failure, such as a missing file or invalid XML, is treated as having no
                // GUID.
                doc.Load(filename);
            }
            catch
            {
                return Guid.Empty;
            }

            XmlNode projectGuid = SelectProjectGuidNode(doc.DocumentElement);
            if (projectGuid != null)
            {
                // Surrounding whitespace is trimmed first, so a value on its own indented line
                // still parses.
                if (Guid.TryParse(projectGuid.InnerText.Trim(), out Guid result))
                {
                    return result;
                }
            }

            return Guid.Empty;
        }
    }
}
