/*
 * Exposes a Phalanger project node to the property browser and to automation as a COM-visible
 * VSLangProj ProjectProperties object. Implemented properties read and write MSBuild project
 * properties through the node's project manager. Output file name and output type forward to
 * PhalangerProject, which must be the project manager's actual type. IVsCfgBrowseObject.GetCfg
 * resolves the configuration object from the current configuration and platform, and every member
 * carries Browsable(false), so none appears in the property grid.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Project;
using Microsoft.VisualStudioTools.Project.Automation;
using VSLangProj;

namespace PHP.Project.Phalanger {
    /// <summary>
    /// The AutoDual class interface and fixed GUID let COM clients bind to these members directly,
    /// and that GUID is also the category ID PhalangerProject.InitializeCATIDs registers for this
    /// type.
    /// </summary>
    [ComVisible(true)]
    [CLSCompliant(false)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("7AB472CE-EE65-470B-A485-0EE3D2294E57")]
    public class PhalangerProjectNodeProperties : ProjectNodeProperties, IVsCfgBrowseObject, IVsBrowseObject, ProjectProperties {

        #region fields

        /// <summary>
        /// Cached automation wrapper for the active configuration, created on the first read of
        /// ActiveConfigurationSettings.
        /// </summary>
        private OAProjectConfigurationProperties _activeCfgSettings = null;

        #endregion

        #region ctors

        internal PhalangerProjectNodeProperties(ProjectNode node)
            : base(node) {
        }
        #endregion

        #region Pubic Properties

        #region Non Browasble

        /// <summary>
        /// Specifies the output file (for example, myapp.exe) that contains the assembly manifest.
        /// </summary>
        [Browsable(false)]
        public string OutputFileName {
            get {
                // The double cast throws InvalidCastException if the project manager is not a
                // PhalangerProject.
                var node = (PhalangerProject)(object)this.Node.ProjectMgr;
                return node.OutputFileName;
            }
        }

        /// <summary>
        /// Specifies the file that contains the Main function or form object that serves as the starting point for your application.
        /// </summary>
        [Browsable(false)]
        public string MainFile {
            get {
                // Reads the StartupObject property with its cache reset, so edits made elsewhere
                // show up at once.
                return this.Node.ProjectMgr.GetProjectProperty(GeneralPropertyPageTag.StartupObject.ToString(), true);
            }
        }

        /// <summary>
        /// AssemblyName property
        /// </summary>
        [Browsable(false)]
        public string AssemblyName {
            get {
                // Reads and writes the AssemblyName MSBuild property directly by name.
                return this.Node.ProjectMgr.GetProjectProperty("AssemblyName");
            }
            set {
                this.Node.ProjectMgr.SetProjectProperty("AssemblyName", value);
            }
        }

        /// <summary>
        /// RootNamespace property
        /// </summary>
        [Browsable(false)]
        public string DefaultNamespace {
            get {
                // DefaultNamespace and RootNamespace both map to the RootNamespace MSBuild
                // property, so setting either one changes what both return.
                return this.Node.ProjectMgr.GetProjectProperty("RootNamespace");
            }
            set {
                this.Node.ProjectMgr.SetProjectProperty("RootNamespace", value);
            }
        }

        /// <summary>
        /// RootNamespace property
        /// </summary>
        [Browsable(false)]
        public string RootNamespace {
            get {
                return this.Node.ProjectMgr.GetProjectProperty("RootNamespace");
            }
            set {
                this.Node.ProjectMgr.SetProjectProperty("RootNamespace", value);
            }
        }

        /// <summary>
        /// Type of the application. Can be an executable with or without a console window, or a library.
        /// </summary>
        [Browsable(false)]
        public prjOutputType OutputType {
            get {
                // Forwards to PhalangerProject.OutputType, which parses the stored text on get and
                // writes only Exe, WinExe or Library on set; the project manager must be a
                // PhalangerProject.
                var phalangerProject = (this.Node.ProjectMgr as PhalangerProject);
                return phalangerProject.OutputType;
            }
            set {
                var phalangerProject = (this.Node.ProjectMgr as PhalangerProject);
                phalangerProject.OutputType = value;
            }
        }

        [Browsable(false)]
        public CompilationModes CompilationMode {
            get {
                string compilationModeName = this.Node.ProjectMgr.GetProjectProperty(GeneralPropertyPageTag.CompilationMode.ToString());
                // Empty or missing text and text that Enum.Parse rejects both end in Standard. For
                // example, a stored "Foo" that names no member throws inside the try, is swallowed
                // by the catch, and yields Standard.
                if (!String.IsNullOrEmpty(compilationModeName)) {
                    try {
                        return (CompilationModes)Enum.Parse(typeof(CompilationModes), compilationModeName);
                    }
                    catch {
                        // run fall trough
                    }
                }
                return CompilationModes.Standard;
            }
        }

        [Browsable(false)]
        public string LanguageFeatures {
            get {
                // Returned as stored, with no parsing or default.
                return this.Node.ProjectMgr.GetProjectProperty(GeneralPropertyPageTag.LanguageFeatures.ToString());
            }
        }

        #endregion

        #region Interface IVsCfgBrowseObject Members

        int IVsCfgBrowseObject.GetCfg(out IVsCfg ppCfg) {
            // Looks up the configuration object by the Configuration and Platform values of the
            // project's current MSBuild configuration and returns the lookup's HRESULT.
            return this.Node.ProjectMgr.ConfigProvider.GetCfgOfName(
                this.Node.ProjectMgr.CurrentConfig.GetPropertyValue(ProjectFileConstants.Configuration),
                this.Node.ProjectMgr.CurrentConfig.GetPropertyValue(ProjectFileConstants.Platform),
                out ppCfg);
        }

        #endregion

        #endregion

        #region VSLangProj2.ProjectPropertiesClass Members

        [Browsable(false)]
        public string AbsoluteProjectDirectory {
            get {
                // The project's folder on disk, as held by the project manager.
                return this.Node.ProjectMgr.ProjectFolder;
            }
        }

        [Browsable(false)]
        public ProjectConfigurationProperties ActiveConfigurationSettings {
            get {
                // Created once and reused on every later read.
                if (_activeCfgSettings == null) {
                    _activeCfgSettings = new OAProjectConfigurationProperties(this.Node.ProjectMgr);
                }

                return _activeCfgSettings;
            }
        }

        [Browsable(false)]
        public string ActiveFileSharePath {
            get {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public prjWebAccessMethod ActiveWebAccessMethod {
            get {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public string ApplicationIcon {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public string AssemblyKeyContainerName {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public string AssemblyOriginatorKeyFile {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public prjOriginatorKeyMode AssemblyOriginatorKeyMode {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public prjScriptLanguage DefaultClientScript {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public prjHTMLPageLayout DefaultHTMLPageLayout {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public prjTargetSchema DefaultTargetSchema {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public bool DelaySign {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public object ExtenderNames {
            get {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public string FileSharePath {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public bool LinkRepair {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public string LocalPath {
            get {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public string OfflineURL {
            get {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public prjCompare OptionCompare {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public prjOptionExplicit OptionExplicit {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public prjOptionStrict OptionStrict {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public prjProjectType ProjectType {
            get {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public string ReferencePath {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public string ServerExtensionsVersion {
            get {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public string StartupObject {
            get {
                // Both accessors run on the UI thread through the site's UI-thread helper, and the
                // getter resets the property cache before reading.
                return UIThreadExtensions.GetUIThread(Node.Site).Invoke<string>(() =>
                    this.Node.ProjectMgr.GetProjectProperty(GeneralPropertyPageTag.StartupObject.ToString(), resetCache: true));
            }
            set {
                // The value is passed through CommonUtils.GetRelativeFilePath against ProjectHome
                // before it is stored, so the property holds a path relative to the project home.
                UIThreadExtensions.GetUIThread(Node.Site).Invoke(() =>
                    this.Node.ProjectMgr.SetProjectProperty(GeneralPropertyPageTag.StartupObject.ToString(), Microsoft.VisualStudioTools.CommonUtils.GetRelativeFilePath(this.Node.ProjectMgr.ProjectHome, value)));
            }
        }

        [Browsable(false)]
        public string URL {
            get {
                // Builds a URI from the project's Url and returns its absolute form.
                return Microsoft.VisualStudioTools.CommonUtils.MakeUri(this.Node.ProjectMgr.Url, false).AbsoluteUri;
            }
        }

        [Browsable(false)]
        public prjWebAccessMethod WebAccessMethod {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public string WebServer {
            get {
                throw new NotImplementedException();
            }
        }
        [Browsable(false)]
        public string WebServerVersion {
            get {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public string __id {
            get {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public object __project {
            get {
                throw new NotImplementedException();
            }
        }

        [Browsable(false)]
        public object get_Extender(string ExtenderName) {
            throw new NotImplementedException();
        }

        #endregion

        #region VSLangProj.ProjectProperties Members
        [Browsable(false)]
        object ProjectProperties.Extender {
            get { throw new NotImplementedException(); }
        }
        #endregion
    }
}
