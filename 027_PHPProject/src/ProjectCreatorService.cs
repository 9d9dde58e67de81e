/*
 * Builds project XML from existing folders, opens the new-project wizards and runs an issue dialog
 * for PHP environments. CreateProjectFromFolder has the upgrader scan the folder and fill a
 * template chosen by the requested kind. It then writes the caller's properties into the first
 * unconditional property group. Each wizard method wraps a modal wizard in a completed task
 * holding the created project path or null. OpenIssuesWizard filters issues by a flag mask, offers
 * fixes through one elevated host, and reports success only if a second scan finds nothing left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.VisualStudio.Elevator;
using PHP.Project.GUI.CreateProjectWizard;
using PHP.Project.ProjectHierarchy.ProjectUpgrade;

namespace PHP.Project
{
    /// <summary>
    /// Creates PHP projects: writes project files of folders, and shows the new project wizards and the
    /// PHP issues wizard. Offered by <see cref="PHPToolsPackage"/>.
    /// </summary>
    internal sealed class ProjectCreatorService : IProjectCreatorService
    {
        /// <summary>
        /// The templates of the project files, beside the assembly (the MPF one is also the one the
        /// project factory upgrades old projects with).
        /// </summary>
        static string TemplatesFolder => Path.Combine(Path.GetDirectoryName(typeof(ProjectCreatorService).Assembly.Location), "Templates", "PHP", "Projects", "ImportProject");

        /// <summary>
        /// Written as ProjectTypeGuids only for the MPF web template, as one semicolon-separated
        /// value.
        /// </summary>
        const string PhpWebApplicationTypeGuids = "{73520F3B-57D4-4D7D-8280-D81F0A3C992B};{A0786B88-2ADB-4C21-ABE8-AA2D79766269}";

        readonly IServiceProvider _serviceProvider;

        public ProjectCreatorService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public XmlDocument CreateProjectFromFolder(PhpProjectTemplateFile template, string path, string projectName, IDictionary<string, object> properties, string[] ignoredFilesWildcard)
        {
            // A null wildcard list becomes empty, and a null result from the upgrader is reported
            // as a missing folder.
            var upgrader = PhpProjectUpgrader.TryImportFromFolder(_serviceProvider, path, ignoredFilesWildcard ?? Array.Empty<string>())
                ?? throw new DirectoryNotFoundException("The folder '" + path + "' does not exist.");

            // CpsProject picks the CPS template; every other template value, MpfMsWebProject
            // included, uses the web template.
            var templateFile = Path.Combine(TemplatesFolder, template == PhpProjectTemplateFile.CpsProject ? "ImportPhpCps.phpproj" : "ImportPhpWeb.phpproj");
            var document = upgrader.CreateProjectDocument(templateFile, projectName, null, _ => true);

            // The caller's properties are copied, so adding ProjectTypeGuids never changes their
            // dictionary; null properties give an empty set.
            var values = new Dictionary<string, object>(properties ?? new Dictionary<string, object>());
            if (template == PhpProjectTemplateFile.MpfMsWebProject)
            {
                values["ProjectTypeGuids"] = PhpWebApplicationTypeGuids;
            }

            SetProperties(document, values);
            return document;
        }

        /// <summary>
        /// Writes the properties into the first property group; a value replaces the template's.
        /// </summary>
        static void SetProperties(XmlDocument document, IDictionary<string, object> properties)
        {
            var root = document.DocumentElement;
            // Only a PropertyGroup directly under the root and without a Condition attribute is
            // used. If there is none, a new one is placed first in the root, in the root's
            // namespace so it is not written with an empty namespace.
            var group = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "PropertyGroup" && !e.HasAttribute("Condition"))
                ?? (XmlElement)root.PrependChild(document.CreateElement("PropertyGroup", root.NamespaceURI));

            foreach (var pair in properties)
            {
                // Null values are skipped, so they neither add nor clear an element.
                if (pair.Value == null) continue;

                // An existing element of the same name is overwritten; otherwise a new one is
                // appended to the group.
                var element = group.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == pair.Key)
                    ?? (XmlElement)group.AppendChild(document.CreateElement(pair.Key, root.NamespaceURI));

                // Arrays are joined with ';', so {"a.php","b.php"} gives "a.php;b.php"; other
                // values use the invariant culture, so 1.5 stays "1.5" on any locale.
                element.InnerText = pair.Value is string[] array
                    ? string.Join(";", array)
                    : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// This is the only wizard that passes true to its model; the other three pass false.
        /// </summary>
        public Task<string> OpenFromExistingCodeWizard(string path, string projectName)
            => ShowWizard(new FromExistingCodeWizard(new NewProjectModel(this, true, path, projectName)));

        public Task<string> OpenFromRemoteWizard(string path, string projectName)
            => ShowWizard(new FromRemoteWizard(new NewProjectModel(this, false, path, projectName)));

        public Task<string> OpenNewProjectWizard(string path, string projectName)
            => ShowWizard(new NewProjectWizard(new NewProjectModel(this, false, path, projectName)));

        public Task<string> OpenNewProjectFromComposerWizard(string path, string projectName)
            => ShowWizard(new NewProjectFromComposerWizard(new NewProjectModel(this, false, path, projectName)));

        /// <returns>Path of the created project file, or <c>null</c> when the wizard was cancelled.</returns>
        static Task<string> ShowWizard(NewProjectWizardAbstract wizard)
            => Task.FromResult(wizard.ShowModal() == true ? wizard.CreatedProjectFullPath : null);

        /// <summary>
        /// A null environment yields no issues, so the call returns true without showing anything.
        /// </summary>
        public bool OpenIssuesWizard(IPhpEnvironment environment, IssueFlags requiredMask = default, string title = null, bool propageElevationException = false)
            => OpenIssuesWizard(() => environment?.Validate() ?? Enumerable.Empty<IEnvironmentIssue>(), requiredMask, title, propageElevationException);

        /// <summary>
        /// Lists the issues and offers to fix the fixable ones; the issues are listed again after the fixes.
        /// </summary>
        public bool OpenIssuesWizard(Func<IEnumerable<IEnvironmentIssue>> provider, IssueFlags requiredMask = default, string title = null, bool propageElevationException = false)
        {
            // A mask of zero, the default, keeps every issue; otherwise an issue stays if it
            // shares any flag with the mask, so a mask of CanFix keeps only fixable issues.
            List<IEnvironmentIssue> GetIssues() => provider()
                .Where(issue => requiredMask == 0 || (issue.Flags & requiredMask) != 0)
                .ToList();

            // This first scan decides whether any dialog appears; returning true means nothing
            // matching the mask is wrong.
            var issues = GetIssues();
            if (issues.Count == 0)
            {
                return true;
            }

            var text = new StringBuilder();
            foreach (var issue in issues)
            {
                // Each issue becomes one bullet line, with ": description" added only when it has
                // a description.
                text.AppendLine("• " + issue.ShortText + (string.IsNullOrEmpty(issue.Description) ? "" : ": " + issue.Description));
            }

            var fixable = issues.Where(issue => (issue.Flags & IssueFlags.CanFix) != 0).ToList();
            // With nothing fixable, the list is only shown and the call fails.
            if (fixable.Count == 0)
            {
                MessageBox.Show(text.ToString(), title ?? PHPSR.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            text.AppendLine().Append("Fix the issues now?");
            // Any answer but Yes, including closing the box, leaves the issues in place and
            // returns false.
            if (MessageBox.Show(text.ToString(), title ?? PHPSR.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }

            try
            {
                // One elevated host serves every fix and is disposed after the last one.
                using (var elevator = ElevatedHostProvider.CreateHost())
                {
                    foreach (var issue in fixable)
                    {
                        // Fixes run one after another in list order, each awaited synchronously;
                        // their results are not checked, because the rescan below decides success.
                        issue.TryFixAsync(elevator).GetAwaiter().GetResult();
                    }
                }
            }
            catch (UnauthorizedAccessException) when (!propageElevationException)
            {
                // An UnauthorizedAccessException from creating the host or from a fix ends the
                // fixing as a failure, unless the caller asked for it to propagate; other
                // exceptions always propagate.
                return false;
            }

            // Success is judged by a fresh scan with the same mask, so a fix that reports success
            // but leaves its issue still fails the call.
            return GetIssues().Count == 0;
        }

        /// <summary>
        /// A name the project file can be named after.
        /// </summary>
        public bool IsValidProjectName(string name)
            => !string.IsNullOrWhiteSpace(name)
            && name.Trim('.', ' ').Length != 0
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) < 0;

        /// <summary>
        /// The newer project system's package is installed.
        /// </summary>
        public bool HasCpsProjectType() => Renvilia.VisualStudio.Shell.ShellUtils.IsPackageInstalled(PHPProjectFactory.cpsProjectPackageGuid);
    }
}
