/*
 * Defines the project node for Phalanger projects. It supplies Phalanger-specific configuration,
 * property, file and reference nodes to the base project system, and answers code-DOM service
 * queries with a lazily created provider. Output type and assembly name are read from the
 * project's properties each time they are asked for, so the derived file name follows later edits.
 * Build, rebuild and clean commands for selections and context menus are claimed as supported and
 * enabled here before the base class sees them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Renvilia.VisualStudio;
using Renvilia.VisualStudio.Shell;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Designer.Interfaces;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Project;
using Microsoft.VisualStudioTools.Project.Automation;
using VSLangProj;
using VSLangProj2;

namespace PHP.Project.Phalanger {
    internal class PhalangerProject : PHPProjectNode {
        #region Fields

        /// <summary>
        /// Created on first use by CodeDomProvider and kept for the lifetime of this node;
        /// QueryService hands out this same instance.
        /// </summary>
        private IVSMDCodeDomProvider _codeDomProvider;

        #endregion

        #region Properties

        /// <summary>
        /// The assembly name with extension.
        /// </summary>
        public string OutputFileName {
            get {
                // resetCache forces a fresh read of the assembly name, while the output type on
                // the next line is read without it.
                var assemblyName = ProjectMgr.GetProjectProperty(GeneralPropertyPageTag.AssemblyName.ToString(), resetCache: true);
                var outputTypeName = ProjectMgr.GetProjectProperty(GeneralPropertyPageTag.OutputType.ToString());
                // Enum.Parse throws if the stored text is null or not a member name of OutputType,
                // so this getter fails on a missing or misspelled output type.
                var outputType = (OutputType)Enum.Parse(typeof(OutputType), outputTypeName);
                // Example: AssemblyName "App" with OutputType "Library" gives "App.dll", while
                // "Exe" or "WinExe" gives "App.exe".
                return assemblyName + GetOuputExtension(outputType);
            }
        }

        /// <summary>
        /// Translates between the project's own OutputType text and the automation enum
        /// prjOutputType used by VSLangProj callers.
        /// </summary>
        public prjOutputType OutputType {
            get {
                var outputTypeName = ProjectMgr.GetProjectProperty(GeneralPropertyPageTag.OutputType.ToString());
                switch ((OutputType)Enum.Parse(typeof(OutputType), outputTypeName)) {
                    case PHP.Project.Phalanger.OutputType.Exe: return prjOutputType.prjOutputTypeExe;
                    case PHP.Project.Phalanger.OutputType.WinExe: return prjOutputType.prjOutputTypeWinExe;
                    case PHP.Project.Phalanger.OutputType.Library: return prjOutputType.prjOutputTypeLibrary;
                    // Any other parsed value falls back to library.
                    default: return prjOutputType.prjOutputTypeLibrary;
                }
            }
            set {
                // Only Exe and WinExe are kept as such; every other prjOutputType value is written
                // back as Library.
                var typreName = value == prjOutputType.prjOutputTypeExe ? PHP.Project.Phalanger.OutputType.Exe.ToString()
                    : value == prjOutputType.prjOutputTypeWinExe ? PHP.Project.Phalanger.OutputType.WinExe.ToString()
                    : PHP.Project.Phalanger.OutputType.Library.ToString();
                ProjectMgr.SetProjectProperty(GeneralPropertyPageTag.OutputType.ToString(), typreName);
            }
        }

        protected internal IVSMDCodeDomProvider CodeDomProvider {
            get {
                if (_codeDomProvider == null) {
                    // The provider is built around VSProject, so that automation object must be
                    // obtainable when this property is first read.
                    _codeDomProvider = new VSMDPhalangerProvider(this.VSProject);
                }
                return _codeDomProvider;
            }
        }

        #endregion

        #region ctor

        public PhalangerProject(System.IServiceProvider serviceProvider)
            : base(serviceProvider) {
        }
        #endregion

        protected override void InitializeCATIDs() {
            base.InitializeCATIDs();
            // Maps each Phalanger browse-object type to its own GUID as its category ID, after the
            // base mappings are in place.
            AddCATIDMapping(typeof(PhalangerProjectNodeProperties), typeof(PhalangerProjectNodeProperties).GUID);
            AddCATIDMapping(typeof(PhalangerFileNodeProperties), typeof(PhalangerFileNodeProperties).GUID);
            // The following properties classes are specific to PHP Nodes
            AddCATIDMapping(typeof(OAPhalangerFileItem), typeof(OAPhalangerFileItem).GUID);
        }

        public string GetOutputAssembly(string config) {
            // Takes the output assembly path from the project options built for the named
            // configuration; the debug launch runs it when no start program is set.
            return GetProjectOptions(config).OutputAssembly;
        }
        #region IVsGetCfgProvider Members

        public override int QueryService(ref Guid guidService, out object result) {
            // Requests for the code-DOM provider service get the cached wrapper, and requests
            // keyed by the CodeDomProvider type's GUID get the inner provider it holds. Any other
            // service falls through to the base.
            if (guidService == typeof(SVSMDCodeDomProvider).GUID) {
                result = CodeDomProvider;
                return VSConstants.S_OK;
            }
            else if (guidService == typeof(System.CodeDom.Compiler.CodeDomProvider).GUID) {
                result = CodeDomProvider.CodeDomProvider;
                return VSConstants.S_OK;
            }

            return base.QueryService(ref guidService, out result);
        }
        #endregion

        #region overridden methods
        public override CommonProjectConfig MakeConfiguration(string activeConfigName) {
            // Each call builds a new configuration object for the given name; nothing is cached
            // here.
            return new PhalangerProjectCfg(this, activeConfigName);
        }

        protected override ReferenceContainerNode CreateReferenceContainerNode() {
            return new PhalangerReferenceContainerNode(this);
        }


        protected override Guid[] GetConfigurationDependentPropertyPages() {
            // Only the build page is configuration-dependent.
            return new Guid[]
            {
                typeof(PhalangerBuildPropertyPage).GUID
            };
        }

        protected override NodeProperties CreatePropertiesObject() {
            return new PhalangerProjectNodeProperties(this);
        }

        public override CommonFileNode CreateCodeFileNode(ProjectElement item) {
            // Code and non-code files get the same node type, so items differ only by what
            // IsCodeFile decides.
            return new PhalangerFileNode(this, item);
        }

        public override CommonFileNode CreateNonCodeFileNode(ProjectElement item) {
            return new PhalangerFileNode(this, item);
        }

        public override bool IsCodeFile(string strFileName) {
            if (string.IsNullOrEmpty(strFileName))
                return false;
            else if (base.IsCodeFile(strFileName))
                return true;

            // Beyond the base code-file extensions, ".phpx" counts too, ignoring case.
            // "lib/Util.PHPX" returns true, but "Util.phpx.bak" does not, because only the last
            // extension is compared.
            return string.Equals(Path.GetExtension(strFileName), 
                ".phpx", 
                StringComparison.OrdinalIgnoreCase);
        }

        protected internal override void ProcessReferences() {
            var projectHome = ProjectHome;
            base.ProcessReferences();
        }
        #endregion
        #region internal methods


        internal static string GetOuputExtension(OutputType outputType) {
            // Library maps to ".dll" and every other output type maps to ".exe".
            return (outputType == PHP.Project.Phalanger.OutputType.Library) ? "." + OutputFileExtension.dll.ToString() : "." + OutputFileExtension.exe.ToString();
        }

        protected override QueryStatusResult QueryStatusCommandFromOleCommandTarget(Guid cmdGroup, uint cmd, out bool handled) {
            if (cmdGroup == VsMenus.guidStandardCommandSet97) {
                switch ((VSConstants.VSStd97CmdID)cmd) {
                    case VSConstants.VSStd97CmdID.BuildSel:
                    case VSConstants.VSStd97CmdID.RebuildSel:
                    case VSConstants.VSStd97CmdID.CleanSel:
                    case VSConstants.VSStd97CmdID.BuildCtx:
                    case VSConstants.VSStd97CmdID.RebuildCtx:
                    case VSConstants.VSStd97CmdID.CleanCtx:
                        // handled is set to true, so these commands are answered here and the base
                        // implementation is not consulted for them.
                        handled = true;
                        return QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
                }
            }
            return base.QueryStatusCommandFromOleCommandTarget(cmdGroup, cmd, out handled);
        }

        #endregion
    }
}
