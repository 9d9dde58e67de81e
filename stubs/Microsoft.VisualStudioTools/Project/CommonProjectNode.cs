// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: the project node of a file-based project, written from the PHP project package's calls.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio;
using MSBuild = Microsoft.Build.Evaluation;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>The names of the general project properties.</summary>
    public enum GeneralPropertyPageTag
    {
        AssemblyName,
        OutputType,
        RootNamespace,
        StartupObject,
        ApplicationIcon,
        TargetPlatform,
        TargetPlatformLocation,
        CompilationMode,
        LanguageFeatures,
    }

    /// <summary>The names of the build properties of a configuration.</summary>
    public enum BuildPropertyPageTag
    {
        DefineConstants,
        OutputPath,
        TreatWarningsAsErrors,
        WarningLevel,
        DisabledWarnings,
        KeyFile,
        DebugSymbols,
        Optimize,
    }

    /// <summary>The compiler options of a configuration, read from the project properties.</summary>
    public class ProjectOptions : CompilerParameters
    {
        public string Config { get; set; }
        public string RootNamespace { get; set; }
        public string StartupObject { get; set; }
    }

    /// <summary>
    /// A project whose tree follows its items: code and other files under folder nodes, and the
    /// references under the reference container.
    /// </summary>
    public abstract class CommonProjectNode : ProjectNode
    {
        private readonly IServiceProvider _serviceProvider;

        protected CommonProjectNode(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public IServiceProvider ServiceProvider => _serviceProvider;

        public override string FullPathToChildren => ProjectHome;

        /// <summary>The automation object's VSProject, when the automation object has one.</summary>
        protected internal VSLangProj.VSProject VSProject => (GetAutomationObject() as EnvDTE.Project)?.Object as VSLangProj.VSProject;

        public virtual CommonProjectConfig MakeConfiguration(string activeConfigName) => new CommonProjectConfig(this, activeConfigName);

        public abstract CommonFileNode CreateCodeFileNode(ProjectElement item);

        public abstract CommonFileNode CreateNonCodeFileNode(ProjectElement item);

        public virtual CommonFolderNode CreateFolderNode(ProjectElement element) => new CommonFolderNode(this, element);

        /// <summary>The compiler options of the configuration, from the project properties.</summary>
        public virtual ProjectOptions GetProjectOptions(string config)
        {
            if (BuildProject != null && !string.IsNullOrEmpty(config))
            {
                BuildProject.SetGlobalProperty(ProjectFileConstants.Configuration, config);
                BuildProject.ReevaluateIfNecessary();
            }
            var options = new ProjectOptions
            {
                Config = config,
                RootNamespace = GetProjectProperty(GeneralPropertyPageTag.RootNamespace.ToString(), true),
                StartupObject = GetProjectProperty(GeneralPropertyPageTag.StartupObject.ToString(), true),
            };
            var outputPath = GetProjectProperty("OutputPath", true) ?? string.Empty;
            var targetFileName = GetProjectProperty("TargetFileName", true);
            if (string.IsNullOrEmpty(targetFileName))
            {
                var outputType = GetProjectProperty(GeneralPropertyPageTag.OutputType.ToString(), true);
                var ext = string.Equals(outputType, "Library", StringComparison.OrdinalIgnoreCase) ? ".dll" : ".exe";
                targetFileName = GetProjectProperty(GeneralPropertyPageTag.AssemblyName.ToString(), true) + ext;
            }
            options.OutputAssembly = Path.Combine(Path.Combine(ProjectFolder ?? string.Empty, outputPath), targetFileName);
            options.GenerateExecutable = !targetFileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            return options;
        }

        /// <summary>Loads the project and builds the tree of its items.</summary>
        public override void Load(string fileName)
        {
            base.Load(fileName);
            var folders = new Dictionary<string, HierarchyNode>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in BuildProject.Items)
            {
                // The match here is case-sensitive and covers only Folder plus three file item
                // types, so an EmbeddedResource item, or a type spelled in other case, gets no
                // node. The framework compares file item types ignoring case and also treats
                // EmbeddedResource as a file type.
                switch (item.ItemType)
                {
                    case ProjectFileConstants.Folder:
                        GetOrCreateFolder(folders, item.EvaluatedInclude.TrimEnd('\\', '/'), item);
                        break;
                    case ProjectFileConstants.Compile:
                    case ProjectFileConstants.Content:
                    case "None":
                        var element = new ProjectElement(this, item);
                        var include = item.EvaluatedInclude;
                        var node = IsCodeFile(include) ? CreateCodeFileNode(element) : CreateNonCodeFileNode(element);
                        var dir = Path.GetDirectoryName(include);
                        (string.IsNullOrEmpty(dir) ? this : GetOrCreateFolder(folders, dir, null)).AddChild(node);
                        break;
                }
            }
        }

        private HierarchyNode GetOrCreateFolder(Dictionary<string, HierarchyNode> folders, string relativePath, MSBuild.ProjectItem item)
        {
            if (folders.TryGetValue(relativePath, out var existing)) return existing;
            var parentPath = Path.GetDirectoryName(relativePath);
            var parent = string.IsNullOrEmpty(parentPath) ? this : GetOrCreateFolder(folders, parentPath, null);
            var element = item != null
                ? new ProjectElement(this, item)
                : new ProjectElement(this, relativePath + "\\", ProjectFileConstants.Folder);
            var folder = CreateFolderNode(element);
            parent.AddChild(folder);
            folders[relativePath] = folder;
            return folder;
        }
    }
}
