/*
 * Loads a PHPUnit XML configuration file into memory and presents it as a settings dialog. A tree
 * on the left lists setting categories, and selecting a node swaps that category's editor control
 * into the content panel. The file is loaded in the constructor before the UI is built; if loading
 * fails, _xmlDoc stays null and every category shows an error label instead of an editor. Category
 * controls are created lazily by their tree nodes and receive the dialog instance. OK writes the
 * document back only when it loaded, something changed, and Visual Studio's edit query and the
 * file attributes allow writing.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.TestAdapter.Dialogs
{
    public class PHPUnitConfigDialog : Form
    {
        /// <summary>
        /// Set once in the constructor and used both to load the document and to save it over the
        /// same path.
        /// </summary>
        readonly string _fileName;

        /// <summary>
        /// Configuration file name.
        /// </summary>
        internal string FileName { get { return _fileName; } }

        /// <summary>
        /// Configuration XML loaded from file.
        /// </summary>
        XmlDocument _xmlDoc;

        /// <summary>
        /// Returns null when the load failed, so callers must handle a missing root element.
        /// </summary>
        internal XmlElement DocumentElement
        {
            get
            {
                if (this._xmlDoc == null)
                {
                    return null;
                }

                return this._xmlDoc.DocumentElement;
            }
        }

        /// <summary>
        /// Error generated during document load.
        /// </summary>
        string _errMessage;

        /// <summary>
        /// Whether anything has been changed.
        /// </summary>
        bool _changed;
        /// <summary>
        /// Marks the document dirty; btnOk_Click saves only after this has been called at least
        /// once, and nothing in the dialog clears the flag again.
        /// </summary>
        internal void OnChanged()
        {
            _changed = true;
        }

        /// <summary>
        /// .ctor
        /// </summary>
        public PHPUnitConfigDialog(string fname)
        {
            this._fileName = fname;
            // _xmlDoc must be set before the groups are built and the first node is selected,
            // because treeGroup_AfterSelect decides between editor and error label from it.
            LoadXmlDoc();

            InitializeComponent();

            InitializeGroups();

            // For example, a path ending in phpunit.xml gives the title "phpunit.xml [PHPUnit
            // Configuration]".
            this.Text = string.Format("{0} [PHPUnit Configuration]", Path.GetFileName(fname));
        }

        void LoadXmlDoc()
        {
            try
            {
                var xmldoc = new XmlDocument();
                // With no resolver, external resources such as DTDs or entities referenced by the
                // file are not fetched while loading.
                xmldoc.XmlResolver = null;
                xmldoc.Load(_fileName);

                _xmlDoc = xmldoc;
            }
            catch (Exception err)
            {
                // Any exception, such as a missing file or malformed XML, is caught here; its
                // message is kept for the error label shown in place of each category.
                _errMessage = err.Message;
                _xmlDoc = null;
            }
        }

        /// <summary>
        /// Adds the General, Errors and Timeouts nodes in that order, with no category controls
        /// created yet, and then selects the first node so the panel starts on General.
        /// </summary>
        void InitializeGroups()
        {
            this.SuspendLayout();

            treeGroup.Nodes.Add(new GroupTreeNode<GeneralCategory>(this, Renvilia.VisualStudio.Resources.TestAdapterTexts.CategoryGeneral));
            treeGroup.Nodes.Add(new GroupTreeNode<ErrorsCategory>(this, Renvilia.VisualStudio.Resources.TestAdapterTexts.CategoryErrors));
            treeGroup.Nodes.Add(new GroupTreeNode<TimeoutsCategory>(this, Renvilia.VisualStudio.Resources.TestAdapterTexts.CategoryTimeouts));

            this.ResumeLayout();

            //
            treeGroup.SelectedNode = treeGroup.Nodes[0];
        }

        private void treeGroup_AfterSelect(object sender, TreeViewEventArgs e)
        {
            var tv = (TreeView)sender;
            var node = tv.SelectedNode;
            // Every node added in InitializeGroups is a GroupTreeNode, so this cast succeeds for
            // them.
            var gitem = node as IGroupTreeNode;

            this.panelContent.SuspendLayout();

            // A string Tag overrides the node text as the group box caption; nodes without one
            // show their own text.
            panelContent.Text = (node.Tag as string) ?? node.Text;      // label text

            // replace control
            this.panelContent.Controls.Clear();

            if (this._xmlDoc == null)
            {
                panelContent.Controls.Add(CreateErrorControl());
            }
            else
            {
                // The first access creates the category control, and later selections return the
                // same instance, so edits survive switching between categories after
                // Controls.Clear removes it from the panel.
                var ctrl = gitem.Control;
                ctrl.Margin = new System.Windows.Forms.Padding(12);
                this.panelContent.Controls.Add(ctrl);
                ctrl.Dock = DockStyle.Fill;
                ctrl.Visible = true;
            }

            this.panelContent.ResumeLayout();
        }

        Control CreateErrorControl()
        {
            return new Label
            {
                Location = new System.Drawing.Point(0, 0),
                Size = new System.Drawing.Size(panelContent.Width, panelContent.Height),
                Padding = new Padding(16),
                Dock = DockStyle.Fill,
                Text = (_errMessage ?? "Unable to load XML document.") + "\n\nPlease open the file and fix syntax errors.",
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            };
        }

        /// <summary>
        /// Asks Visual Studio's query-edit service, when available, whether the file may be edited;
        /// this can involve source-control checkout. A failed HRESULT or any result other than
        /// QER_EditOK refuses the save. The read-only attribute is then cleared, and true is
        /// returned even when the file no longer exists.
        /// </summary>
        bool CanSaveFile()
        {
            // Quick Edit & Save
            var editSaveManager = Services.GetService<IVsQueryEditQuerySave2, SVsQueryEditQuerySave>();
            if (editSaveManager != null)
            {
                string[] filenames = new string[] { _fileName };
                uint result, outFlags;
                if (ErrorHandler.Failed(editSaveManager.QueryEditFiles(
                    0 /*flags*/, 1 /*count*/, filenames,
                    null /*flags-array*/, null /*attributes-array*/, out result, out outFlags)))
                    return false; // failed

                if (result != (int)tagVSQueryEditResult.QER_EditOK) return false; // not allowed
            }

            // Make it writable
            var fi = new System.IO.FileInfo(_fileName);
            if (fi.Exists && fi.IsReadOnly)
            {
                fi.IsReadOnly = false;
            }

            // allowed
            return true;
        }

        /// <summary>
        /// The conditions short-circuit in order, so CanSaveFile, with its edit query and attribute
        /// change, runs only when a loaded document has unsaved changes; otherwise the dialog
        /// closes without writing.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            // Save to file
            if (this._xmlDoc != null && _changed && CanSaveFile())
            {
                // Save Configuration file
                this._xmlDoc.Save(_fileName);
            }

            //
            Close();
        }

        /// <summary>
        /// The file is written only in btnOk_Click, so closing here leaves it untouched even if
        /// controls changed the in-memory document.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TreeView treeGroup;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.GroupBox panelContent;
        internal System.Windows.Forms.ToolTip toolTip;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// btnOk is the AcceptButton, so Enter triggers the save path. btnCancel is the
        /// CancelButton with DialogResult Cancel, so Escape behaves like Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PHPUnitConfigDialog));
            this.treeGroup = new System.Windows.Forms.TreeView();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.panelContent = new System.Windows.Forms.GroupBox();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // treeGroup
            // 
            resources.ApplyResources(this.treeGroup, "treeGroup");
            this.treeGroup.BackColor = System.Drawing.SystemColors.Control;
            this.treeGroup.FullRowSelect = true;
            this.treeGroup.HideSelection = false;
            this.treeGroup.Name = "treeGroup";
            this.treeGroup.ShowLines = false;
            this.treeGroup.ShowRootLines = false;
            this.treeGroup.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeGroup_AfterSelect);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOk
            // 
            resources.ApplyResources(this.btnOk, "btnOk");
            this.btnOk.Name = "btnOk";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // panelContent
            // 
            resources.ApplyResources(this.panelContent, "panelContent");
            this.panelContent.Name = "panelContent";
            this.panelContent.TabStop = false;
            // 
            // PHPUnitConfigDialog
            // 
            this.AcceptButton = this.btnOk;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.panelContent);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.treeGroup);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PHPUnitConfigDialog";
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Lets treeGroup_AfterSelect get a node's control without knowing the generic category
        /// type.
        /// </summary>
        interface IGroupTreeNode
        {
            UserControl Control { get; }
        }

        sealed class GroupTreeNode<T> : TreeNode, IGroupTreeNode
             where T : UserControl
        {
            UserControl _ctrl;
            /// <summary>
            /// Creates T through a constructor taking the dialog; a T lacking one throws on the
            /// first selection of its node rather than when the node is added.
            /// </summary>
            public UserControl Control { get { return _ctrl ?? (_ctrl = (UserControl)Activator.CreateInstance(typeof(T), _dlg)); } }

            PHPUnitConfigDialog _dlg;
            public GroupTreeNode(PHPUnitConfigDialog dlg, string text)
                : base(text)
            {
                _dlg = dlg;
            }
        }

        #region Categories

        /// <summary>
        /// Adds a bootstrap path property and boolean properties after the base set. Each one is
        /// built from the dialog, a key, a default and a label. Among the booleans here, only
        /// backupGlobals defaults to true.
        /// </summary>
        sealed class GeneralCategory : ConfigGeneral
        {
            public GeneralCategory(PHPUnitConfigDialog dlg) : base(dlg) { }

            protected override void AddProperties()
            {
                base.AddProperties();

                //
                this.AddProperty(new ConfigPathProperty(_dlg, "bootstrap", "", "Bootstrap Script") { ToolTipText = Renvilia.VisualStudio.Resources.TestAdapterTexts.BootstrapTipText });
                this.AddProperty(new ConfigHorizontalLine(_dlg));

                this.AddProperty(new ConfigBoolProperty(this._dlg, "strict", false, "Strict"));
                this.AddProperty(new ConfigBoolProperty(this._dlg, "verbose", false, "Verbose"));
                this.AddProperty(new ConfigHorizontalLine(_dlg));

                this.AddProperty(new ConfigBoolProperty(this._dlg, "cacheTokens", false, "Cache Tokens"));
                this.AddProperty(new ConfigBoolProperty(this._dlg, "colors", false, "Colors"));
                this.AddProperty(new ConfigBoolProperty(this._dlg, "backupStaticAttributes", false, "Backup Static Attributes"));
                this.AddProperty(new ConfigBoolProperty(this._dlg, "backupGlobals", true, "Backup Globals"));
            }
        }

        /// <summary>
        /// The four stop-on flags default to false, while the three conversions of errors, notices
        /// and warnings into exceptions default to true.
        /// </summary>
        sealed class ErrorsCategory : ConfigGeneral
        {
            public ErrorsCategory(PHPUnitConfigDialog dlg) : base(dlg) { }

            protected override void AddProperties()
            {
                base.AddProperties();

                this.AddProperty(new ConfigBoolProperty(this._dlg, "stopOnError", false, "Stop On Error"));
                this.AddProperty(new ConfigBoolProperty(this._dlg, "stopOnFailure", false, "Stop On Failure"));
                this.AddProperty(new ConfigBoolProperty(this._dlg, "stopOnIncomplete", false, "Stop On Incomplete"));
                this.AddProperty(new ConfigBoolProperty(this._dlg, "stopOnSkipped", false, "Stop On Skipped"));
                this.AddProperty(new ConfigHorizontalLine(_dlg));
                this.AddProperty(new ConfigBoolProperty(this._dlg, "convertErrorsToExceptions", true, "Errors As Exceptions"));
                this.AddProperty(new ConfigBoolProperty(this._dlg, "convertNoticesToExceptions", true, "Notices As Exceptions"));
                this.AddProperty(new ConfigBoolProperty(this._dlg, "convertWarningsToExceptions", true, "Warnings As Exceptions"));
            }
        }

        /// <summary>
        /// All three integer properties share the same trailing numeric arguments, 1 and 3600; they
        /// differ only in key, default and label.
        /// </summary>
        sealed class TimeoutsCategory : ConfigGeneral
        {
            public TimeoutsCategory(PHPUnitConfigDialog dlg) : base(dlg) { }

            protected override void AddProperties()
            {
                base.AddProperties();

                this.AddProperty(new ConfigIntProperty(this._dlg, "timeoutForSmallTests", 1, 1, 3600, "Small Tests Timeout"));  // 1s default
                this.AddProperty(new ConfigIntProperty(this._dlg, "timeoutForMediumTests", 10, 1, 3600, "Medium Tests Timeout"));    // 10s default
                this.AddProperty(new ConfigIntProperty(this._dlg, "timeoutForLargeTests", 60, 1, 3600, "Large Tests Timeout"));   // 1min default
            }
        }

        #endregion
    }
}
