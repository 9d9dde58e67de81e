/*
 * Two WinForms panels edit the settings of a Phalanger project: PhalangerGeneralPage works with
 * PhalangerGeneralPropertyPage, and PhalangerBuildPage works with PhalangerBuildPropertyPage. Each
 * panel keeps a reference to its property page. When the user edits a box or makes a combo
 * selection, the panel writes the value straight into that page's setter, and the setter marks the
 * page dirty. PhalangerGeneralPropertyPage reads the stored project properties into its fields in
 * LoadSettings and then calls UpdateObjects to fill the panel. Apply validates the fields first
 * and only then writes them back to the project.
 */
using Microsoft.VisualStudioTools.Project;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Project.Phalanger;

namespace PHP.Project.Phalanger {
  /// <summary>
  /// Maps each box and combo to one property of the general property page; it keeps no values of
  /// its own.
  /// </summary>
  class PhalangerGeneralPage : UserControl {

    /// <summary>
    /// Owning page that every handler writes into; it is fixed by the constructor, so one panel
    /// always serves one page.
    /// </summary>
    readonly PhalangerGeneralPropertyPage properties;

    IContainer components;
    Label lblAssemblyName;
    TextBox txtAssemblyName;
    Label lblNamespace;
    TextBox txtNamespace;
    Label lblStartupObject;
    TextBox txtStartupObject;
    Label lblOutputType;
    ComboBox cbOutputType;
    GroupBox gbResources;
    TextBox txtIcon;
    Label lblIcon;
    Button btnBrowseIcon;
    Label lblCompilationMode;
    ComboBox cbCompilationMode;

    /// <summary>
    /// InitializeComponent must run before InitializeFont, because the font loop walks the Controls
    /// collection that InitializeComponent fills.
    /// </summary>
    public PhalangerGeneralPage(PhalangerGeneralPropertyPage properties) {
      this.properties = properties;
      InitializeComponent();
      InitializeFont();
    }

    /// <summary>
    /// Copies the page's current values into the controls. Both combos are rebuilt from the full
    /// enum value lists, so SelectedItem matches the page's enum value by equality.
    /// </summary>
    public void UpdateObjects() {
      txtAssemblyName.Text = properties.AssemblyName;
      txtNamespace.Text = properties.DefaultNamespace;
      txtStartupObject.Text = properties.StartupObject;
      txtIcon.Text = properties.ApplicationIcon;

      cbOutputType.DataSource = Enum.GetValues(typeof(OutputType));
      cbOutputType.SelectedItem = properties.OutputType;

      cbCompilationMode.DataSource = Enum.GetValues(typeof(CompilationModes));
      cbCompilationMode.SelectedItem = properties.CompilationMode;

    }

    /// <summary>
    /// If the font cannot be created, the exception is swallowed and every control keeps the font
    /// from the resources.
    /// </summary>
    void InitializeFont() {
      Font font;
      try {
        font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
      } catch {
        return;
      }
      SuspendLayout();
      // Only direct children are visited; the icon controls sit inside gbResources and are not
      // touched here.
      foreach (Control c in Controls) {
        c.Font = font;
      }
      ResumeLayout();
    }

    void txtAssemblyName_TextChanged(object sender, EventArgs e) {
      properties.AssemblyName = txtAssemblyName.Text;
    }

    void txtNamespace_TextChanged(object sender, EventArgs e) {
      properties.DefaultNamespace = txtNamespace.Text;
    }

    void txtStartupObject_TextChanged(object sender, EventArgs e) {
      properties.StartupObject = txtStartupObject.Text;
    }

    void txtIcon_TextChanged(object sender, EventArgs e) {
      properties.ApplicationIcon = txtIcon.Text;
    }

    void cbOutputType_SelectedIndexChanged(object sender, EventArgs e) {
    }

    void updateOutputType() {
      // SelectedItem comes from the enum array bound in UpdateObjects, so the unbox cast matches
      // the bound type.
      properties.OutputType = (OutputType)cbOutputType.SelectedItem;
    }

    void cbCompilationMode_SelectedIndexChanged(object sender, EventArgs e) {
    }

    void updateCompilationMode() {
      properties.CompilationMode = (CompilationModes)cbCompilationMode.SelectedItem;
    }

    /// <summary>
    /// SelectionChangeCommitted fires only for a user choice, not for the programmatic SelectedItem
    /// set in UpdateObjects, so loading does not write back through this path.
    /// </summary>
    void cbOutputType_SelectionChangeCommitted(object sender, EventArgs e) {
      updateOutputType();
    }

    void cbCompilationMode_SelectionChangeCommitted(object sender, EventArgs e) {
      updateCompilationMode();
    }

    protected override void Dispose(bool disposing) {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    void InitializeComponent() {
      var resources = new ComponentResourceManager(typeof(PhalangerGeneralPage));
      lblAssemblyName = new Label();
      txtAssemblyName = new TextBox();
      lblNamespace = new Label();
      txtNamespace = new TextBox();
      lblStartupObject = new Label();
      txtStartupObject = new TextBox();
      lblOutputType = new Label();
      cbOutputType = new ComboBox();
      gbResources = new GroupBox();
      btnBrowseIcon = new Button();
      txtIcon = new TextBox();
      lblIcon = new Label();
      lblCompilationMode = new Label();
      cbCompilationMode = new ComboBox();
      gbResources.SuspendLayout();
      SuspendLayout();

      resources.ApplyResources(lblAssemblyName, "lblAssemblyName");
      lblAssemblyName.Name = "lblAssemblyName";

      resources.ApplyResources(txtAssemblyName, "txtAssemblyName");
      txtAssemblyName.Name = "txtAssemblyName";
      txtAssemblyName.TextChanged += txtAssemblyName_TextChanged;

      resources.ApplyResources(lblNamespace, "lblNamespace");
      lblNamespace.Name = "lblNamespace";

      resources.ApplyResources(txtNamespace, "txtNamespace");
      txtNamespace.Name = "txtNamespace";
      txtNamespace.TextChanged += txtNamespace_TextChanged;

      resources.ApplyResources(lblStartupObject, "lblStartupObject");
      lblStartupObject.Name = "lblStartupObject";

      resources.ApplyResources(txtStartupObject, "txtStartupObject");
      txtStartupObject.Name = "txtStartupObject";
      txtStartupObject.TextChanged += txtStartupObject_TextChanged;

      resources.ApplyResources(lblOutputType, "lblOutputType");
      lblOutputType.Name = "lblOutputType";

      cbOutputType.DropDownStyle = ComboBoxStyle.DropDownList;
      cbOutputType.FormattingEnabled = true;
      resources.ApplyResources(cbOutputType, "cbOutputType");
      cbOutputType.Name = "cbOutputType";
      cbOutputType.SelectedIndexChanged += cbOutputType_SelectedIndexChanged;
      cbOutputType.SelectionChangeCommitted += cbOutputType_SelectionChangeCommitted;

      gbResources.Controls.Add(btnBrowseIcon);
      gbResources.Controls.Add(txtIcon);
      gbResources.Controls.Add(lblIcon);
      resources.ApplyResources(gbResources, "gbResources");
      gbResources.Name = "gbResources";
      gbResources.TabStop = false;

      resources.ApplyResources(btnBrowseIcon, "btnBrowseIcon");
      btnBrowseIcon.Name = "btnBrowseIcon";
      btnBrowseIcon.UseVisualStyleBackColor = true;

      resources.ApplyResources(txtIcon, "txtIcon");
      txtIcon.Name = "txtIcon";
      txtIcon.TextChanged += txtIcon_TextChanged;

      resources.ApplyResources(lblIcon, "lblIcon");
      lblIcon.Name = "lblIcon";

      resources.ApplyResources(lblCompilationMode, "lblCompilationMode");
      lblCompilationMode.Name = "lblCompilationMode";

      cbCompilationMode.DropDownStyle = ComboBoxStyle.DropDownList;
      cbCompilationMode.FormattingEnabled = true;
      cbCompilationMode.Items.AddRange(new object[] {
        resources.GetString("cbCompilationMode.Items"),
        resources.GetString("cbCompilationMode.Items1")
      });
      resources.ApplyResources(cbCompilationMode, "cbCompilationMode");
      cbCompilationMode.Name = "cbCompilationMode";
      cbCompilationMode.SelectedIndexChanged += cbCompilationMode_SelectedIndexChanged;
      cbCompilationMode.SelectionChangeCommitted += cbCompilationMode_SelectionChangeCommitted;

      resources.ApplyResources(this, "$this");
      AutoScaleMode = AutoScaleMode.Font;
      Controls.Add(cbCompilationMode);
      Controls.Add(lblCompilationMode);
      Controls.Add(gbResources);
      Controls.Add(cbOutputType);
      Controls.Add(lblOutputType);
      Controls.Add(txtStartupObject);
      Controls.Add(lblStartupObject);
      Controls.Add(txtNamespace);
      Controls.Add(lblNamespace);
      Controls.Add(txtAssemblyName);
      Controls.Add(lblAssemblyName);
      Name = "PhalangerGeneralPage";
      gbResources.ResumeLayout(false);
      gbResources.PerformLayout();
      ResumeLayout(false);
      PerformLayout();
    }
  }

  /// <summary>
  /// Build-settings panel for PhalangerBuildPropertyPage; it has no state beyond its controls.
  /// </summary>
  class PhalangerBuildPage : UserControl {

    readonly PhalangerBuildPropertyPage properties;

    IContainer components;
    Label lblGeneral;
    Label hr1;
    Label lblOutputPath;
    TextBox txtOutputPath;
    Label lblOutput;
    Label label2;
    Button btnBrowseOutput;
    Label lblDisabledWarnings;
    TextBox txtDisabledWarnings;
    Label lblKeyFile;
    TextBox txtKeyFile;
    Button btnBrowseKeyFile;
    CheckBox checkTreatWarningsAsErrors;
    FolderBrowserDialog folderBrowserDialog;
    OpenFileDialog openKeyFileDialog;

    public PhalangerBuildPage(PhalangerBuildPropertyPage properties) {
      this.properties = properties;
      InitializeComponent();
      InitializeFont();
    }

    public void UpdateObjects() {
      // When the page reports a value as ambiguous, the box is set to null and shows empty instead
      // of picking one value.
      txtOutputPath.Text = properties.outputPathAmbigous ? null : properties.OutputPath;
      txtKeyFile.Text = properties.keyFileAmbigous ? null : properties.KeyFile;
      txtDisabledWarnings.Text = properties.disabledWarningsAmbigous ? null : properties.DisabledWarnings;
      // An ambiguous flag is shown as the checkbox's third, indeterminate state; otherwise the
      // plain boolean is applied.
      if (properties.treatWarningsAsErrorsAmbigous)
        checkTreatWarningsAsErrors.CheckState = CheckState.Indeterminate;
      else
        checkTreatWarningsAsErrors.Checked = properties.TreatWarningsAsErrors;
    }

    void InitializeFont() {
      Font font;
      try {
        font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
      } catch {
        return;
      }
      SuspendLayout();
      foreach (Control c in Controls) {
        c.Font = font;
      }
      ResumeLayout();
    }

    void txtOutputPath_TextChanged(object sender, EventArgs e) {
      properties.OutputPath = txtOutputPath.Text;
    }

    void txtKeyFile_TextChanged(object sender, EventArgs e) {
      properties.KeyFile = txtKeyFile.Text;
    }

    void txtDisabledWarnings_TextChanged(object sender, EventArgs e) {
      properties.DisabledWarnings = txtDisabledWarnings.Text;
    }

    void checkTreatWarningsAsErrors_CheckedChanged(object sender, EventArgs e) {
      properties.TreatWarningsAsErrors = checkTreatWarningsAsErrors.Checked;
    }

    void btnBrowseOutput_Click(object sender, EventArgs e) {
      // Path.Combine returns the box text unchanged when it is already rooted, so both relative
      // and absolute output paths open at the right folder.
      folderBrowserDialog.SelectedPath = Path.Combine(properties.Project.ProjectFolder, txtOutputPath.Text);
      if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
        txtOutputPath.Text = ProjectRelativePath(folderBrowserDialog.SelectedPath);
    }

    /// <summary>
    /// Strips the project folder prefix, compared case-insensitively, together with its separator.
    /// For example, with folder C:\p, the path C:\p\bin\Debug becomes bin\Debug. C:\pp\x stays
    /// whole because the separator is part of the prefix. A null path is returned as null.
    /// </summary>
    string ProjectRelativePath(string path) {
      var projectPath = properties.Project.ProjectFolder;
      if (path != null && path.StartsWith(projectPath + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase))
        path = path.Substring(projectPath.Length + 1);
      return path;
    }

    void btnBrowseKeyFile_Click(object sender, EventArgs e) {
      // The dialog opens in the directory that contains the current key file, resolved against the
      // project folder when the path is relative.
      openKeyFileDialog.InitialDirectory = Path.GetDirectoryName(Path.Combine(properties.Project.ProjectFolder, txtKeyFile.Text));
      if (openKeyFileDialog.ShowDialog(this) == DialogResult.OK)
        txtKeyFile.Text = ProjectRelativePath(openKeyFileDialog.FileName);
    }

    protected override void Dispose(bool disposing) {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    void InitializeComponent() {
      var resources = new ComponentResourceManager(typeof(PhalangerBuildPage));
      lblGeneral = new Label();
      hr1 = new Label();
      lblOutputPath = new Label();
      txtOutputPath = new TextBox();
      lblOutput = new Label();
      label2 = new Label();
      btnBrowseOutput = new Button();
      lblDisabledWarnings = new Label();
      txtDisabledWarnings = new TextBox();
      lblKeyFile = new Label();
      txtKeyFile = new TextBox();
      btnBrowseKeyFile = new Button();
      checkTreatWarningsAsErrors = new CheckBox();
      folderBrowserDialog = new FolderBrowserDialog();
      openKeyFileDialog = new OpenFileDialog();
      SuspendLayout();

      resources.ApplyResources(lblGeneral, "lblGeneral");
      lblGeneral.Name = "lblGeneral";

      resources.ApplyResources(hr1, "hr1");
      hr1.BackColor = SystemColors.ControlDark;
      hr1.Name = "hr1";

      resources.ApplyResources(lblOutputPath, "lblOutputPath");
      lblOutputPath.Name = "lblOutputPath";

      resources.ApplyResources(txtOutputPath, "txtOutputPath");
      txtOutputPath.Name = "txtOutputPath";
      txtOutputPath.TextChanged += txtOutputPath_TextChanged;

      resources.ApplyResources(lblOutput, "lblOutput");
      lblOutput.Name = "lblOutput";

      resources.ApplyResources(label2, "label2");
      label2.BackColor = SystemColors.ControlDark;
      label2.Name = "label2";

      resources.ApplyResources(btnBrowseOutput, "btnBrowseOutput");
      btnBrowseOutput.Name = "btnBrowseOutput";
      btnBrowseOutput.UseVisualStyleBackColor = true;
      btnBrowseOutput.Click += btnBrowseOutput_Click;

      resources.ApplyResources(lblDisabledWarnings, "lblDisabledWarnings");
      lblDisabledWarnings.Name = "lblDisabledWarnings";

      resources.ApplyResources(txtDisabledWarnings, "txtDisabledWarnings");
      txtDisabledWarnings.Name = "txtDisabledWarnings";
      txtDisabledWarnings.TextChanged += txtDisabledWarnings_TextChanged;

      resources.ApplyResources(lblKeyFile, "lblKeyFile");
      lblKeyFile.Name = "lblKeyFile";

      resources.ApplyResources(txtKeyFile, "txtKeyFile");
      txtKeyFile.Name = "txtKeyFile";
      txtKeyFile.TextChanged += txtKeyFile_TextChanged;

      resources.ApplyResources(btnBrowseKeyFile, "btnBrowseKeyFile");
      btnBrowseKeyFile.Name = "btnBrowseKeyFile";
      btnBrowseKeyFile.UseVisualStyleBackColor = true;
      btnBrowseKeyFile.Click += btnBrowseKeyFile_Click;

      resources.ApplyResources(checkTreatWarningsAsErrors, "checkTreatWarningsAsErrors");
      checkTreatWarningsAsErrors.Name = "checkTreatWarningsAsErrors";
      checkTreatWarningsAsErrors.UseVisualStyleBackColor = true;
      checkTreatWarningsAsErrors.CheckedChanged += checkTreatWarningsAsErrors_CheckedChanged;

      openKeyFileDialog.DefaultExt = "snk";
      openKeyFileDialog.FileName = "key.snk";

      resources.ApplyResources(this, "$this");
      AutoScaleMode = AutoScaleMode.Font;
      Controls.Add(checkTreatWarningsAsErrors);
      Controls.Add(btnBrowseKeyFile);
      Controls.Add(btnBrowseOutput);
      Controls.Add(lblOutput);
      Controls.Add(label2);
      Controls.Add(txtKeyFile);
      Controls.Add(lblKeyFile);
      Controls.Add(txtDisabledWarnings);
      Controls.Add(lblDisabledWarnings);
      Controls.Add(txtOutputPath);
      Controls.Add(lblOutputPath);
      Controls.Add(lblGeneral);
      Controls.Add(hr1);
      Name = "PhalangerBuildPage";
      ResumeLayout(false);
      PerformLayout();
    }
  }

  /// <summary>
  /// The fixed Guid gives the page class a stable COM identity.
  /// </summary>
  [Guid("B8F9D030-EB79-476F-B5EB-886DEF7794C9")]
  [Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
  public class PhalangerGeneralPropertyPage : CommonPropertyPage {

    /// <summary>
    /// Panel created with this page as its owner; it is returned from Control and refreshed from
    /// LoadSettings.
    /// </summary>
    readonly PhalangerGeneralPage control;

    /// <summary>
    /// Backing fields hold the values being edited between LoadSettings and Apply; the public
    /// setters change them and mark the page dirty.
    /// </summary>
    CompilationModes compilationMode;
    string assemblyName;
    string languageFeatures;
    OutputType outputType;
    string defaultNamespace;
    string startupObject;
    string applicationIcon;

    public PhalangerGeneralPropertyPage() {
      this.control = new PhalangerGeneralPage(this);
    }

    public override string Name {
      get { return SR.GetString("GeneralCaption"); }
    }

    public override System.Windows.Forms.Control Control {
      get { return control; }
    }

    /// <summary>
    /// Does nothing until a project is attached. Loading is reset in finally, so it is cleared even
    /// if a property read or UpdateObjects throws.
    /// </summary>
    public override void LoadSettings() {
      if (Project == null) return;

      Loading = true;
      try {
        assemblyName = Project.GetProjectProperty(GeneralPropertyPageTag.AssemblyName.ToString(), true);
        languageFeatures = Project.GetProjectProperty(GeneralPropertyPageTag.LanguageFeatures.ToString(), false);
        string mode = Project.GetProjectProperty(GeneralPropertyPageTag.CompilationMode.ToString(), false);
        // An empty or missing mode gives Standard. A value that does not parse is ignored and the
        // previous field value stays.
        if (mode != null && mode.Length > 0) {
          try {
            compilationMode = (CompilationModes)Enum.Parse(typeof(CompilationModes), mode);
          } catch {
          }
        }
        else
          compilationMode = CompilationModes.Standard;
        string type = Project.GetProjectProperty(GeneralPropertyPageTag.OutputType.ToString(), false);
        // Unlike CompilationMode, an empty or unparsable OutputType has no fallback and keeps
        // whatever outputType already held.
        if (type != null && type.Length > 0) {
          try {
            outputType = (OutputType)Enum.Parse(typeof(OutputType), type);
          } catch {
          }
        }
        defaultNamespace = Project.GetProjectProperty(GeneralPropertyPageTag.RootNamespace.ToString(), false);
        startupObject = Project.GetProjectProperty(GeneralPropertyPageTag.StartupObject.ToString(), false);
        applicationIcon = Project.GetProjectProperty(GeneralPropertyPageTag.ApplicationIcon.ToString(), false);
        Project.GetProjectProperty(GeneralPropertyPageTag.TargetPlatform.ToString(), false);

        control.UpdateObjects();
      } finally {
        Loading = false;
      }
    }

    /// <summary>
    /// Validation runs before any write, so if it throws an ArgumentException the project is left
    /// untouched and IsDirty stays set.
    /// </summary>
    public override void Apply() {
      if (Project == null) return;

      ValidateProperties();
      // LanguageFeatures has no control on the panel; it is written back with the value
      // LoadSettings read, unless it was set through the property.
      Project.SetProjectProperty(GeneralPropertyPageTag.LanguageFeatures.ToString(), languageFeatures);
      // Enum values are stored by name, which is the form LoadSettings parses back with
      // Enum.Parse.
      Project.SetProjectProperty(GeneralPropertyPageTag.CompilationMode.ToString(), compilationMode.ToString());
      Project.SetProjectProperty(GeneralPropertyPageTag.AssemblyName.ToString(), assemblyName);
      Project.SetProjectProperty(GeneralPropertyPageTag.OutputType.ToString(), outputType.ToString());
      Project.SetProjectProperty(GeneralPropertyPageTag.RootNamespace.ToString(), defaultNamespace);
      Project.SetProjectProperty(GeneralPropertyPageTag.StartupObject.ToString(), startupObject);
      Project.SetProjectProperty(GeneralPropertyPageTag.ApplicationIcon.ToString(), applicationIcon);

      IsDirty = false;
    }

    #region Properties
    //
    // Properties
    //

    [SRCategoryAttribute("Application")]
    [LocDisplayName("LanguageFeatures")]
    [SRDescriptionAttribute("LanguageFeaturesDescription")]
    public string LanguageFeatures {
      get { return languageFeatures; }
      set {
        languageFeatures = value;
        IsDirty = true;
      }
    }

    [SRCategoryAttribute("Application")]
    [LocDisplayName("CompilationMode")]
    [SRDescriptionAttribute("CompilationModeDescription")]
    public CompilationModes CompilationMode {
      get { return compilationMode; }
      set {
        compilationMode = value;
        IsDirty = true;
      }
    }

    [SRCategoryAttribute("Application")]
    [LocDisplayName("AssemblyName")]
    [SRDescriptionAttribute("AssemblyNameDescription")]
    public string AssemblyName {
      get { return assemblyName; }
      set {
        assemblyName = value;
        IsDirty = true;
      }
    }

    [SRCategoryAttribute("Application")]
    [LocDisplayName("OutputType")]
    [SRDescriptionAttribute("OutputTypeDescription")]
    public OutputType OutputType {
      get { return outputType; }
      set {
        outputType = value;
        IsDirty = true;
      }
    }

    [SRCategoryAttribute("Application")]
    [LocDisplayName("DefaultNamespace")]
    [SRDescriptionAttribute("DefaultNamespaceDescription")]
    public string DefaultNamespace {
      get { return defaultNamespace; }
      set {
        defaultNamespace = value;
        IsDirty = true;
      }
    }

    [SRCategoryAttribute("Application")]
    [LocDisplayName("StartupObject")]
    [SRDescriptionAttribute("StartupObjectDescription")]
    public string StartupObject {
      get { return startupObject; }
      set {
        startupObject = value;
        IsDirty = true;
      }
    }

    [SRCategoryAttribute("Application")]
    [LocDisplayName("ApplicationIcon")]
    [SRDescriptionAttribute("ApplicationIconDescription")]
    public string ApplicationIcon {
      get { return applicationIcon; }
      set {
        applicationIcon = value;
        IsDirty = true;
      }
    }

    [SRCategoryAttribute("Project")]
    [LocDisplayName("ProjectFile")]
    [SRDescriptionAttribute("ProjectFileDescription")]
    [AutomationBrowsable(false)]
    public string ProjectFile {
      // Reports only the file name of the project file, without its directory.
      get { return Path.GetFileName(Project.ProjectFile); }
    }

    [SRCategoryAttribute("Project")]
    [LocDisplayName("ProjectFolder")]
    [SRDescriptionAttribute("ProjectFolderDescription")]
    [AutomationBrowsable(false)]
    public string ProjectFolder {
      get { return Path.GetDirectoryName(Project.ProjectFolder); }
    }

    [SRCategoryAttribute("Project")]
    [LocDisplayName("OutputFile")]
    [SRDescriptionAttribute("OutputFileDescription")]
    [AutomationBrowsable(false)]
    public string OutputFile {
      // The output file name is the assembly name followed by the extension chosen for the current
      // output type; both come from the unsaved field values.
      get { return assemblyName + PhalangerProject.GetOuputExtension(outputType); }
    }

    #endregion

    /// <summary>
    /// Validates the dirty properties. Throws ArgumentException.
    /// </summary>
    void ValidateProperties() {
      // The root namespace is currently the only property this method checks.
      ValidateRootnamespace();
    }
    void ValidateRootnamespace() {
      // The character class lists the forbidden characters: slash, question mark, colon,
      // ampersand, backslash, asterisk, angle brackets, pipe, hash, percent, exclamation mark and
      // double quote.
      Regex r = new Regex(@"([/?:&\\*<>|#%!" + "\"])", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
      // Null or empty namespaces pass. Any single forbidden character anywhere in the value fails,
      // so "My#Lib" is rejected.
      if (defaultNamespace != null && r.IsMatch(defaultNamespace)) {
        throw new ArgumentException("Default Namespace:\nThe string for the default namespace must be a valid identifier");
      }
    }
  }
}
