/*
 * Build property page for PHP projects that holds four configuration-dependent settings: output
 * path, disabled warnings, key file and treat-warnings-as-errors. LoadSettings pulls each value
 * into a private field plus an ambiguity flag, then asks the PhalangerBuildPage control to
 * refresh. The public property setters store a new value, clear its flag and mark the page dirty.
 * Apply writes back only the settings whose flag is clear.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudioTools.Project;
using VSLangProj2;

namespace PHP.Project.Phalanger
{
    [Guid("DBDDD815-88E9-4DA2-A9DF-D85AD17B671C")]
    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
    class PhalangerBuildPropertyPage : ConfigDependentPageBase
    {
        #region Fields

        private readonly PhalangerBuildPage _control;
        private string outputPath;
        private string disabledWarnings;
        private string keyFile;
        private bool treatWarningsAsErrors = false;
        /// <summary>
        /// Each ambiguity flag comes from the out argument of GetConfigProperty; while it is set,
        /// the matching getter returns TristatePropertyValue instead of the field, and Apply leaves
        /// that setting untouched.
        /// </summary>
        internal bool outputPathAmbigous = false;
        internal bool disabledWarningsAmbigous = false;
        internal bool keyFileAmbigous = false;
        internal bool treatWarningsAsErrorsAmbigous = false;

        #endregion

        #region ctors

        public PhalangerBuildPropertyPage()
        {
            // The control is given a reference back to this page when it is created.
            this._control = new PhalangerBuildPage(this);
        }

        #endregion

        #region Base Method overrides

        public override Control Control { get { return this._control; } }

        public override string Name { get { return SR.GetString("Build", CultureInfo.CurrentUICulture); } }
        public override void LoadSettings()
        {
            // With no project attached there is nothing to read, so the fields keep their previous
            // values and the control is not refreshed.
            if (this.Project == null)
            {
                return;
            }

            // Loading is set for the whole read and cleared in the finally block, so it is reset
            // even when a read or UpdateObjects throws.
            this.Loading = true;

            try
            {
                this.outputPath = this.GetConfigProperty(BuildPropertyPageTag.OutputPath.ToString(), out this.outputPathAmbigous);
                this.disabledWarnings = this.GetConfigProperty(BuildPropertyPageTag.DisabledWarnings.ToString(), out this.disabledWarningsAmbigous);
                this.keyFile = this.GetConfigProperty(BuildPropertyPageTag.KeyFile.ToString(), out this.keyFileAmbigous);
                // The setting is read as text; if TryParse cannot read it as true or false,
                // treatWarningsAsErrors becomes false, so an empty string yields false.
                bool.TryParse(this.GetConfigProperty(BuildPropertyPageTag.TreatWarningsAsErrors.ToString(), out this.treatWarningsAsErrorsAmbigous), out this.treatWarningsAsErrors);

                // Runs only after all four fields and flags are set, so anything the control reads
                // through this page's properties is already the newly loaded value.
                this._control.UpdateObjects();
            }
            finally
            {
                this.Loading = false;
            }
        }
        public override void Apply()
        {
            // A setting still flagged ambiguous is skipped, leaving its stored values as they are;
            // assigning through the property clears the flag so the value is written next time.
            if (!this.outputPathAmbigous) this.SetConfigProperty(BuildPropertyPageTag.OutputPath.ToString(), this.outputPath);
            if (!this.disabledWarningsAmbigous) this.SetConfigProperty(BuildPropertyPageTag.DisabledWarnings.ToString(), this.disabledWarnings);
            if (!this.keyFileAmbigous) this.SetConfigProperty(BuildPropertyPageTag.KeyFile.ToString(), this.keyFile);
            // bool.ToString writes True or False, which LoadSettings' TryParse reads back.
            if (!this.treatWarningsAsErrorsAmbigous)
                this.SetConfigProperty(BuildPropertyPageTag.TreatWarningsAsErrors.ToString(), this.treatWarningsAsErrors.ToString());

            // Cleared after the write attempts, even when all four settings were skipped.
            this.IsDirty = false;
        }

        #endregion

        #region properties
        [SRCategoryAttribute("Build")]
        [LocDisplayName("OutputPath")]
        [SRDescriptionAttribute("OutputPathDescription")]
        public string OutputPath
        {
            get
            {
                if (!this.outputPathAmbigous)
                    return this.outputPath;
                return TristatePropertyValue;
            }
            set { this.outputPath = value; this.outputPathAmbigous = false; this.IsDirty = true; }
        }

        [SRCategoryAttribute("Build")]
        [LocDisplayName("DisabledWarnings")]
        [SRDescriptionAttribute("DisabledWarningsDescription")]
        public string DisabledWarnings
        {
            get
            {
                if (!this.disabledWarningsAmbigous)
                    return this.disabledWarnings;
                return TristatePropertyValue;
            }
            set { this.disabledWarnings = value; this.disabledWarningsAmbigous = false; this.IsDirty = true; }
        }

        [SRCategoryAttribute("Build")]
        [LocDisplayName("KeyFile")]
        [SRDescriptionAttribute("KeyFileDescription")]
        public string KeyFile
        {
            get
            {
                if (!this.keyFileAmbigous)
                    return this.keyFile;
                return TristatePropertyValue;
            }
            set { this.keyFile = value; this.keyFileAmbigous = false; this.IsDirty = true; }
        }

        [SRCategoryAttribute("Build")]
        [LocDisplayName("TreatWarningsAsErrors")]
        [SRDescriptionAttribute("TreatWarningsAsErrorsDescription")]
        public bool TreatWarningsAsErrors
        {
            get
            {
                // Unlike the string properties, an ambiguous value reads as false, because a bool
                // has no tristate text to return.
                return !this.treatWarningsAsErrorsAmbigous && this.treatWarningsAsErrors;
            }
            set
            {
                this.treatWarningsAsErrors = value;
                this.treatWarningsAsErrorsAmbigous = false;
                this.IsDirty = true;
            }
        }
        #endregion
    }
}
