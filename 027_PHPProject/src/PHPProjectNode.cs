using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudioTools.Project;
using Microsoft.VisualStudioTools.Project.Automation;

namespace PHP.Project
{
    /// <summary>
    /// The node of a PHP project (.phpproj): PHP files and folders that can be published, the
    /// project's configurations, and a command prompt opened in a folder of the project.
    /// </summary>
    internal class PHPProjectNode : CommonProjectNode
    {
        /// <summary>Extensions of the files that open in the PHP editor.</summary>
        private static readonly string[] s_codeFileExtensions = { PhpConstants.FileExtension, ".phpt", ".phtml", ".php3", ".php4", ".php5", ".inc" };

        private OAProject _automationObject;

        public PHPProjectNode(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }

        public override Guid ProjectGuid => typeof(PHPProjectFactory).GUID;

        public override string ProjectType => PhpConstants.LanguageName;

        /// <summary>The folder commands of the project (open a command prompt ...) are in the PHP tools' command set.</summary>
        public override Guid SharedCommandGuid => PHPToolsPackage.CommandSet;

        protected override void InitializeCATIDs()
        {
            base.InitializeCATIDs();
            AddCATIDMapping(typeof(ProjectNodeProperties), typeof(ProjectNodeProperties).GUID);
            AddCATIDMapping(typeof(PHPFileNodeProperties), typeof(PHPFileNodeProperties).GUID);
            AddCATIDMapping(typeof(PHPPublishableFileNodeProperties), typeof(PHPPublishableFileNodeProperties).GUID);
            AddCATIDMapping(typeof(PHPPublishableFolderNodeProperties), typeof(PHPPublishableFolderNodeProperties).GUID);
        }

        /// <summary>PHP sources (.php and the other PHP extensions) are code files.</summary>
        public override bool IsCodeFile(string strFileName)
        {
            if (string.IsNullOrEmpty(strFileName))
            {
                return false;
            }
            var ext = Path.GetExtension(strFileName);
            foreach (var codeExt in s_codeFileExtensions)
            {
                if (string.Equals(ext, codeExt, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public override CommonProjectConfig MakeConfiguration(string activeConfigName)
            => new PHPProjectConfig(this, activeConfigName);

        public override CommonFileNode CreateCodeFileNode(ProjectElement item)
            => new PHPPublishableFileNode(this, item);

        public override CommonFileNode CreateNonCodeFileNode(ProjectElement item)
            => new PHPPublishableFileNode(this, item);

        public override CommonFolderNode CreateFolderNode(ProjectElement element)
            => new PHPPublishableFolderNode(this, element);

        protected override NodeProperties CreatePropertiesObject()
            => new ProjectNodeProperties(this);

        public override object GetAutomationObject()
            => _automationObject ?? (_automationObject = new OAProject(this));

        /// <summary>
        /// Opens a command prompt in <paramref name="folder"/>, with <paramref name="env"/> (when
        /// given) added to its environment.
        /// </summary>
        public int OpenCommandPrompt(string folder, IEnumerable<KeyValuePair<string, string>> env)
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = folder,
            };
            if (env != null)
            {
                foreach (var pair in env)
                {
                    psi.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }
            Process.Start(psi)?.Dispose();
            return VSConstants.S_OK;
        }
    }
}
