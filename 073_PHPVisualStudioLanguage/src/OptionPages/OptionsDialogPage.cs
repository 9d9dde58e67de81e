/*
 * Builds a Windows Forms options page that lists formatter settings from an automation object as a
 * tree, with a code sample for the chosen value below it. The file also holds a registration
 * attribute that writes the page's key under the language service's editor tools options. On Load
 * the page checks the formatting license, clears the tree, and adds one node per browsable bool or
 * enum setting, grouped under category nodes. Ticking a checkbox, selecting a node or picking a
 * combo item writes the value back through the setting's descriptor and looks up preview text for
 * that value. Without a license the notify panel appears, the tree moves below it and is greyed
 * out, and license change events repeat that check.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.VisualStudio.Features;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.Language.Immutable;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;

namespace PHP.VisualStudio.Language.OptionPages
{
    using Microsoft.VisualStudioTools.Wpf;
    using System.Runtime.InteropServices;

    #region General Dialog Page 

    /// <summary>
    /// Two-panel dialog page with treeview on top and textbox for preview on the bottom. Dialog can display license notification message.
    /// </summary>
    public class DialogPageWithPreview : UserControl
    {
        #region Private

        /// <summary>
        /// Supplies the setting descriptors and is the object their values are read from and
        /// written to; the constructor rejects null.
        /// </summary>
        private readonly IReformatterAutomationObject automation;

        private bool _disabled;
        private IContainer components;
        private TextBox textPreview;
        private TreeViewNoDblClick treeOptions;
        private Panel panelNotify;
        private LinkLabel llLicenseNotify;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets value indicating whether the dialog is disabled or not. Enables/disables preview textbox and treeview, shows license notification message
        /// </summary>
        public bool Disabled
        {
            get { return _disabled; }
            set
            {
                _disabled = value;

                // Code depends on the Panel panelNotify being anchored to the top
                if (_disabled)
                {
                    panelNotify.Visible = true;

                    treeOptions.Disabled = true;
                    // Places the tree just under the visible panel, leaving both controls' margins
                    // between them.
                    treeOptions.Top = panelNotify.Bottom + panelNotify.Margin.Bottom + treeOptions.Margin.Top;
                }
                else
                {
                    panelNotify.Visible = false;

                    treeOptions.Disabled = false;
                    // With the panel hidden, the tree moves up to the panel's top and takes over
                    // its space.
                    treeOptions.Top = panelNotify.Top;
                }
            }
        }

        #endregion

        #region Constructors

        /// <summary> 
        /// Creates new dialog page winfows form object.
        /// </summary>
        /// <param name="automation">Automation object with formatting options, default options values</param>
        internal DialogPageWithPreview(IReformatterAutomationObject automation)
        {
            this.automation = automation ?? throw new ArgumentNullException(nameof(automation));

            // It is important to initialize components here to avoid a Visual Studio crash 
            // if the user clicks 'Save All' after opening the Visual Studio Options dialog. 
            InitializeComponent();

            InitializeTreeView();
            // Subscribes to license changes; Dispose removes the subscription through
            // UnadviseEvents.
            AdviseEvents();
        }

        #endregion

        #region Tree view initialization

        public void InitializeTreeView()
        {
        }

        /// <summary>
        /// Calls the visitor for each descriptor whose IsBrowsable is true, in the order
        /// SettingDescriptors yields them.
        /// </summary>
        private void ItereateThroughProperties(Action<SettingPropertyDescriptor> visitor)
        {
            foreach (SettingPropertyDescriptor prop in automation.SettingDescriptors)
            {
                if (prop.IsBrowsable)
                {
                    visitor(prop);
                }
            }
        }

        private void HandleProperty(SettingPropertyDescriptor prop)
        {
            // Nodes go at root level unless the setting has a category. A category node is keyed
            // and labelled by the category text and created on first use, so all settings that
            // share a category end up under one node.
            var treeNodes = this.treeOptions.Nodes;
            if (prop.Category != null)
            {
                if (treeNodes[prop.Category] == null)
                {
                    // Category nodes hold no value, so their checkbox is removed.
                    HideCheckBox(treeNodes.Add(prop.Category, prop.Category));
                }

                treeNodes = treeNodes[prop.Category].Nodes;
            }

            bool hasCheckbox = true;
            TreeNode newNode;
            object propValue = prop.GetValue(this.automation);
            string text = prop.DisplayName ?? prop.Name;

            // A bool setting becomes a plain node whose checkbox state carries the value.
            if (prop.PropertyType == typeof(bool))
            {
                var check = new TreeNode(text);
                check.Checked = (bool)propValue;
                newNode = check;
            }
            else if (prop.PropertyType.IsEnum)
            {
                // Builds one combo item per enum value; each item displays as "text: value"
                // through cbItem.ToString, which matches the node's own label format.
                var options = prop.PropertyType.GetEnumValues().Cast<object>()
                    .Select(obj => new cbItem { Prefix = text, Value = obj, EnumType = prop.PropertyType }).ToArray();

                var combo = new DropDownTreeNode($"{text}: {propValue}");
                combo.ComboBox.Tag = prop;
                combo.ComboBox.Items.AddRange(options);
                // Selects the item whose Value equals the current setting, so the combo opens on
                // the current choice.
                combo.ComboBox.SelectedIndex = ArrayExtension.IndexOf(options, i => Equals(i.Value, propValue));
                // A combo change writes the setting immediately, independent of the tree's check
                // and select events.
                combo.ComboBox.SelectedIndexChanged += this.ComboBox_SelectedIndexChanged;
                hasCheckbox = false;
                newNode = combo;
            }
            else
            {
                // Settings of any other type get no node.
                return;
            }

            // The descriptor stored in Tag is how the event handlers map a node back to its
            // setting.
            newNode.Tag = prop;
            newNode.ToolTipText = prop.Description;
            treeNodes.Add(newNode);

            // This cannot be done before adding the node to the tree view
            if (!hasCheckbox)
            {
                // Hiding the checkbox here has the side effect of putting white
                // space in front of drop-down combo box (maybe because it is still laid out
                // like it has the checkbox). API Monitor shows a call to SendMessage with 
                // WM_SETREDRAW after we return from here, which suggests that the white space
                // is a (ugly) workaround to avoid a flickering redraw when the drop-down
                // combo box appears.
                HideCheckBox(newNode);
            }
        }

        private void ComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            var comboBox = (ComboBox)sender;
            var prop = (SettingPropertyDescriptor)comboBox.Tag;
            var newValue = ((cbItem)comboBox.SelectedItem).Value;
            prop.SetValue(this.automation, newValue);

            // The preview is refreshed only when the changed combo belongs to the selected node,
            // so a change elsewhere does not replace the sample being shown.
            var combo = this.treeOptions.SelectedNode as DropDownTreeNode;
            if (combo != null && combo.ComboBox == comboBox)
            {
                this.UpdateCodePreview(prop, newValue);
            }
        }

        #endregion

        private void CheckLicense()
        {
            // Disabled is set to the inverse of the license check, and its setter also toggles the
            // notify panel and the tree's position.
            Disabled = !PhpLanguage.IsPackageLicensed(KnownPhpFeatures.CustomizableFormatting, true);
        }

        private void treeOptions_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Category nodes carry no descriptor, so selecting one clears the preview.
            var prop = e.Node.Tag as SettingPropertyDescriptor;
            if (prop != null)
            {
                this.OnValueChanged(e.Node, prop);
            }
            else
            {
                // No code preview for the example text box
                this.UpdateCodePreview(null, null);
            }
        }

        private void treeOptions_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // Setting SelectedNode raises AfterSelect, which already writes the value and shows
            // its preview; OnValueChanged then runs once more for the check itself.
            if (this.treeOptions.SelectedNode != e.Node)
            {
                this.treeOptions.SelectedNode = e.Node;
            }

            var prop = e.Node.Tag as SettingPropertyDescriptor;
            if (prop != null)
            {
                this.OnValueChanged(e.Node, prop);
            }
        }

        private void OnValueChanged(TreeNode node, SettingPropertyDescriptor prop)
        {
            object value;
            if (prop.PropertyType == typeof(bool))
            {
                // Bool values come from the node's checkbox and enum values from the combo's
                // selected item; settings of other types are ignored.
                value = node.Checked ? true : false;
            }
            else if (prop.PropertyType.IsEnum)
            {
                var comboBox = ((DropDownTreeNode)node).ComboBox;
                value = ((cbItem)comboBox.SelectedItem).Value;
            }
            else
            {
                return;
            }

            prop.SetValue(this.automation, value);
            this.UpdateCodePreview(prop, value);
        }

        private void UpdateCodePreview(SettingPropertyDescriptor prop, object value)
        {
            // The preview text comes from the setting's CodePreview map, keyed by the value. A
            // missing map, a missing value or a missing entry empties the text box.
            var preview = prop?.Setting.CodePreview;
            if (preview != null && value != null && preview.TryGetValue(value, out var codeText) && codeText != null)
            {
                // Normalises line endings: each CR is removed, then each LF becomes CRLF as a
                // multi-line TextBox expects. For example, both "a\r\nb" and "a\nb" end up as
                // "a\r\nb", and a lone CR is dropped.
                textPreview.Text = codeText.Replace("\r", "").Replace("\n", "\r\n");
            }
            else
            {
                textPreview.Text = string.Empty;
            }
        }

        /// <summary>
        /// Clears the node's state-image bits with TVM_SETITEM, which removes its checkbox.
        /// node.Handle and node.TreeView need the node to already be in a tree, so call this only
        /// after adding the node.
        /// </summary>
        private static void HideCheckBox(TreeNode node)
        {
            TreeView tvw = node.TreeView;
            NativeMethods.TVITEM item = new NativeMethods.TVITEM();
            item.hItem = node.Handle;
            item.mask = NativeMethods.TVIF_STATE;
            item.stateMask = NativeMethods.TVIS_STATEIMAGEMASK;
            item.state = 0;

            NativeMethods.SendMessage(
                tvw.Handle,
                NativeMethods.TVM_SETITEM,
                IntPtr.Zero,
                ref item);
        }

        private void textPreview_Resize(object sender, EventArgs e)
        {

        }

        private void DialogPageWithPreview_Resize(object sender, EventArgs e)
        {
            // Give the textPreview a little more space than the treeOptions
            this.treeOptions.Height = Height * 2 / 3 - (this.treeOptions.Margin.Top + this.treeOptions.Margin.Bottom);

            var space = treeOptions.Margin.Bottom + this.textPreview.Margin.Top;

            this.textPreview.Top = this.treeOptions.Bottom + space;
            // The preview gets the remaining third minus the gap and its bottom margin; with
            // Height 300, a gap of 6 and a bottom margin of 3 this gives 100 - 9 = 91.
            this.textPreview.Height = Height / 3 - (space + this.textPreview.Margin.Bottom);
        }

        private void DialogPageWithPreview_Load(object sender, EventArgs e)
        {
            CheckLicense();
            // Nodes are rebuilt from scratch on every Load, so reloading the page does not
            // duplicate them.
            treeOptions.Nodes.Clear();

            ItereateThroughProperties(HandleProperty);

            treeOptions.SelectedNode = null;
            // The plus/minus glyphs are turned off in InitializeComponent, so every category is
            // expanded here because users could not open one otherwise.
            treeOptions.ExpandAll();
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Without a licensing service the click does nothing, and the product dialog opens
            // only when the feature id is not already held.
            ILicensingService licensing = Renvilia.VisualStudio.Shell.Services.ILicensingService;
            if (licensing == null)
            {
                return;
            }

            var featureGuid = new Guid("9DD0D70B-6760-4C96-B1DC-03AAF937D95A");
            if (!licensing.Contains(featureGuid))
            {
                licensing.PopupProductDialog(featureGuid, KnownPhpFeatures.CustomizableFormatting.DisplayName);
            }
        }

        private void AdviseEvents()
        {
            // Any exception while reaching the licensing service is swallowed, so construction
            // finishes without the license change subscription.
            try
            {
                ILicensingService licensing = Renvilia.VisualStudio.Shell.Services.ILicensingService;
                if (licensing != null)
                {
                    licensing.OnChanged += License_OnChanged;
                }
            }
            catch { }
        }

        protected void UnadviseEvents()
        {
            try
            {
                ILicensingService licensing = Renvilia.VisualStudio.Shell.Services.ILicensingService;
                if (licensing != null)
                {
                    licensing.OnChanged -= License_OnChanged;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reruns the license check so the page enables or disables itself when licensing changes
        /// while it is open.
        /// </summary>
        private void License_OnChanged(object sender, EventArgs e)
        {
            CheckLicense();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);

            // Removes the license handler so the licensing service no longer holds a reference to
            // this page.
            UnadviseEvents();
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(DialogPageWithPreview));
            this.textPreview = new System.Windows.Forms.TextBox();
            this.panelNotify = new System.Windows.Forms.Panel();
            this.llLicenseNotify = new System.Windows.Forms.LinkLabel();
            this.treeOptions = new PHP.VisualStudio.Language.OptionPages.TreeViewNoDblClick();
            this.panelNotify.SuspendLayout();
            this.SuspendLayout();
            // 
            // textPreview
            // 
            resources.ApplyResources(this.textPreview, "textPreview");
            this.textPreview.Name = "textPreview";
            this.textPreview.ReadOnly = true;
            this.textPreview.Resize += new System.EventHandler(this.textPreview_Resize);
            // 
            // panelNotify
            // 
            resources.ApplyResources(this.panelNotify, "panelNotify");
            this.panelNotify.BackColor = System.Drawing.Color.FromArgb(255, 255, 192);
            this.panelNotify.Controls.Add(this.llLicenseNotify);
            this.panelNotify.Name = "panelNotify";
            // 
            // llLicenseNotify
            // 
            resources.ApplyResources(this.llLicenseNotify, "llLicenseNotify");
            this.llLicenseNotify.Name = "llLicenseNotify";
            this.llLicenseNotify.TabStop = true;
            this.llLicenseNotify.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // treeOptions
            // 
            resources.ApplyResources(this.treeOptions, "treeOptions");
            this.treeOptions.CausesValidation = false;
            this.treeOptions.CheckBoxes = true;
            this.treeOptions.Disabled = false;
            this.treeOptions.ForeColor = System.Drawing.SystemColors.WindowText;
            this.treeOptions.Name = "treeOptions";
            this.treeOptions.ShowLines = false;
            this.treeOptions.ShowNodeToolTips = true;
            this.treeOptions.ShowPlusMinus = false;
            this.treeOptions.ShowRootLines = false;
            this.treeOptions.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treeOptions_AfterCheck);
            this.treeOptions.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeOptions_AfterSelect);
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelNotify);
            this.Controls.Add(this.textPreview);
            this.Controls.Add(this.treeOptions);
            this.Name = "DialogPageWithPreview";
            this.Load += new System.EventHandler(this.DialogPageWithPreview_Load);
            this.Resize += new System.EventHandler(this.DialogPageWithPreview_Resize);
            this.panelNotify.ResumeLayout(false);
            this.panelNotify.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// A combo item that pairs an enum value with the setting's label. Its ToString supplies
        /// the text shown in the list and, through ComboBox.Text, the node label that HideComboBox
        /// writes back.
        /// </summary>
        private class cbItem
        {
            public object Value { get; set; }

            public Type EnumType { get; set; }

            public string Prefix { get; set; }

            public override string ToString()
            {
                return $"{Prefix}: {Value}";
            }
        }
    }

    #endregion

    #region Provide EditorOptionPage Node

    /// <summary>
    /// Property attribute adding section to option page
    /// </summary>
    public class ProvideLanguageEditorOptionNode : RegistrationAttribute
    {
        #region Fields

        /// <summary>
        /// Language name
        /// </summary>
        private readonly string languageName;

        /// <summary>
        /// Page name
        /// </summary>
        private readonly string pageName;

        /// <summary>
        /// ResourceId for the category name
        /// </summary>
        private readonly string pageNameResourceId;
        /// <summary>
        /// FormatRegKey joins these constants into the path Languages\Language
        /// Services\&lt;language&gt;\EditorToolsOptions\&lt;page&gt;.
        /// </summary>
        private const string languages = "Languages";
        private const string languageServices = @"\Language Services";
        private const string editorToolsOptions = "EditorToolsOptions";
        private const string package = "Package";

        #endregion

        #region Ctors

        /// <summary>
        /// Creates new provide PHP editor node attribute.
        /// </summary>
        /// <param name="languageName">Language name</param>
        /// <param name="pageName">Category name</param>
        /// <param name="pagenameResourceId">Localized category name</param>
        internal ProvideLanguageEditorOptionNode(string languageName, string pageName, string pagenameResourceId)
        {
            if (languageName == null)
            {
                throw new ArgumentNullException("languageName");
            }

            this.languageName = languageName;
            this.pageName = pageName;
            this.pageNameResourceId = pagenameResourceId;
        }

        #endregion

        private static string FormatRegKey(string languageName, string categoryName)
        {
            // For example, language "PHP" and page "Formatting" give "Languages\Language
            // Services\PHP\EditorToolsOptions\Formatting".
            return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}\\{1}\\{2}\\{3}",
                    languages + languageServices,
                    languageName,
                    editorToolsOptions,
                    categoryName);
        }

        #region Overriden methods

        /// <summary>
        /// Called to register the attribute with the given context.
        /// </summary>
        /// <param name="context">Registration context.</param>
        public override void Register(RegistrationContext context)
        {
            using (Microsoft.VisualStudio.Shell.RegistrationAttribute.Key key = context.CreateKey(FormatRegKey(this.languageName, this.pageName)))
            {
                // The key's default value holds the resource id for the page name, and Package
                // holds the registering component's GUID in braces format ("B").
                key.SetValue(string.Empty, pageNameResourceId);
                key.SetValue(package, context.ComponentType.GUID.ToString("B"));
            }
        }

        /// <summary>
        /// Called to unregister the attribute with the given context.
        /// </summary>
        /// <param name="context">Registration context.</param>
        public override void Unregister(RegistrationContext context)
        {
            // Removes the same key that Register created, since both build the path from the same
            // fields.
            context.RemoveKey(FormatRegKey(this.languageName, this.pageName));
        }

        #endregion
    }

    #endregion
}
