/*
 * A WinForms start page for a Visual Studio package. The left panel shows the current license
 * status and action links; the right panel shows HTML pages in a WebBrowser, chosen through
 * tab-like link labels. The constructor takes a snapshot of the local license packages, builds the
 * controls, creates tabs from the *.htm files in a StartPage folder beside the assembly plus an
 * optional changelog tab, and then calls UpdateUI. UpdateUI reruns from a six-hour timer while no
 * license is valid, and after a background license download that reaches the UI thread through
 * Invoke. Many members call First on _licenses, so they throw unless the array holds a package
 * whose IsCurrentLicense is true.
 */
namespace RENVILIA.LicensePackage.StartPage {
    using Microsoft.VisualStudio.Shell;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;
    using Renvilia.LicensePackage;

    /// <summary>
    /// Start page control.
    /// </summary>
    public class PhpToolsStartPage : UserControl {
        private IContainer components;
        private SplitContainer splitContainer;
        private CheckBox checkBoxStartPageOnStartup;
        private FlowLayoutPanel flowLayoutPanelLinks;
        private LinkLabel optionsLinkLabel;
        private Panel panelSeparator;
        private LinkLabel findLicenseAgainButton;
        private LinkLabel loadLicenseLabel;
        private LinkLabel buyOnlineButton;
        private LinkLabel contactButton;
        private LinkLabel manageLicensesLabel;
        private System.Windows.Forms.Timer timerRefresh;
        private Label labelLicenseUser;
        private Label licenseInfoLabel;
        private Label labelProductName;
        private PictureBox pictureBoxIcon;
        private WebBrowser webBrowserRight;
        private Label labelVersion;
        private LinkLabel enterLicenseLabel;

        /// <summary>
        /// The array is taken once in the constructor, so packages the service adds later never
        /// appear here.
        /// </summary>
        private readonly LicensedPackage[] _licenses;
        /// <summary>
        /// When this is null, UpdateUI hides the Options link.
        /// </summary>
        private readonly Type _optionsPageType;

        /// <summary>
        /// Created on first use by AboutPageFont and shared by every page tab label.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private Font _aboutPageFont;

        /// <summary>
        /// The tab whose content is in the browser. It stays null until the first page is selected,
        /// and it keeps the active colour on mouse leave.
        /// </summary>
        private LinkLabel _selectedLinkLabel;
        private static readonly Color _activeLinkColor = Color.DodgerBlue;
        private static readonly Color _inactiveLinkColor = Color.DarkSlateGray;

        /// <summary>
        /// The licenses argument must be a LicensingService, or the cast throws
        /// InvalidCastException. InitializeComponent must run before UpdateSettings, because that
        /// method fills webBrowserRight and adds tabs to splitContainer.Panel2.
        /// </summary>
        public PhpToolsStartPage(object licenses, Type optionsPageType) {
            _licenses = ((LicensingService)licenses).GetLocalPackages().ToArray();
            _optionsPageType = optionsPageType;

            InitializeComponent();

            UpdateSettings(splitContainer.Panel2);

            // Setting Checked raises CheckedChanged only when the value differs from the designer
            // default of true. The handler then writes the same value back to the license, so the
            // round trip is harmless.
            checkBoxStartPageOnStartup.Checked = PackageLicense.ShowStartPageOnStartup;

            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);

            UpdateUI();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new Container();
            this.splitContainer = new SplitContainer();
            this.licenseInfoLabel = new Label();
            this.labelLicenseUser = new Label();
            this.flowLayoutPanelLinks = new FlowLayoutPanel();
            this.optionsLinkLabel = new LinkLabel();
            this.buyOnlineButton = new LinkLabel();
            this.contactButton = new LinkLabel();
            this.panelSeparator = new Panel();
            this.findLicenseAgainButton = new LinkLabel();
            this.manageLicensesLabel = new LinkLabel();
            this.loadLicenseLabel = new LinkLabel();
            this.enterLicenseLabel = new LinkLabel();
            this.checkBoxStartPageOnStartup = new CheckBox();
            this.webBrowserRight = new WebBrowser();
            this.pictureBoxIcon = new PictureBox();
            this.labelVersion = new Label();
            this.labelProductName = new Label();
            this.timerRefresh = new System.Windows.Forms.Timer(this.components);
            ((ISupportInitialize)(this.splitContainer)).BeginInit();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.flowLayoutPanelLinks.SuspendLayout();
            ((ISupportInitialize)(this.pictureBoxIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainer
            // 
            this.splitContainer.Dock = DockStyle.Fill;
            this.splitContainer.FixedPanel = FixedPanel.Panel1;
            this.splitContainer.IsSplitterFixed = true;
            this.splitContainer.Location = new Point(0, 0);
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Panel1.BackColor = Color.FromArgb(45, 45, 48);
            this.splitContainer.Panel1.Controls.Add(this.licenseInfoLabel);
            this.splitContainer.Panel1.Controls.Add(this.labelLicenseUser);
            this.splitContainer.Panel1.Controls.Add(this.flowLayoutPanelLinks);
            this.splitContainer.Panel1.Controls.Add(this.checkBoxStartPageOnStartup);
            this.splitContainer.Panel2.Controls.Add(this.webBrowserRight);
            this.splitContainer.Panel2.Controls.Add(this.pictureBoxIcon);
            this.splitContainer.Panel2.Controls.Add(this.labelVersion);
            this.splitContainer.Panel2.Controls.Add(this.labelProductName);
            this.splitContainer.Size = new Size(735, 500);
            this.splitContainer.SplitterDistance = 280;
            this.splitContainer.TabIndex = 1;
            // 
            // licenseInfoLabel
            // 
            this.licenseInfoLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.licenseInfoLabel.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel);
            this.licenseInfoLabel.ForeColor = Color.White;
            this.licenseInfoLabel.Location = new Point(10, 39);
            this.licenseInfoLabel.Name = "licenseInfoLabel";
            this.licenseInfoLabel.Size = new Size(262, 59);
            this.licenseInfoLabel.TabIndex = 7;
            this.licenseInfoLabel.Text = "License information";
            this.licenseInfoLabel.TextAlign = ContentAlignment.MiddleCenter;
            this.licenseInfoLabel.Click += new EventHandler(this.labelInvalidLicense_Click);
            // 
            // labelLicenseUser
            // 
            this.labelLicenseUser.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.labelLicenseUser.Font = new Font("Segoe UI", 24F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.labelLicenseUser.ForeColor = Color.LightGray;
            this.labelLicenseUser.Location = new Point(3, 11);
            this.labelLicenseUser.Name = "labelLicenseUser";
            this.labelLicenseUser.Size = new Size(274, 28);
            this.labelLicenseUser.TabIndex = 4;
            this.labelLicenseUser.Text = "License";
            this.labelLicenseUser.TextAlign = ContentAlignment.MiddleRight;
            // 
            // flowLayoutPanelLinks
            // 
            this.flowLayoutPanelLinks.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.flowLayoutPanelLinks.Controls.Add(this.optionsLinkLabel);
            this.flowLayoutPanelLinks.Controls.Add(this.buyOnlineButton);
            this.flowLayoutPanelLinks.Controls.Add(this.contactButton);
            this.flowLayoutPanelLinks.Controls.Add(this.panelSeparator);
            this.flowLayoutPanelLinks.Controls.Add(this.findLicenseAgainButton);
            this.flowLayoutPanelLinks.Controls.Add(this.manageLicensesLabel);
            this.flowLayoutPanelLinks.Controls.Add(this.loadLicenseLabel);
            this.flowLayoutPanelLinks.Controls.Add(this.enterLicenseLabel);
            this.flowLayoutPanelLinks.FlowDirection = FlowDirection.TopDown;
            this.flowLayoutPanelLinks.Location = new Point(0, 100);
            this.flowLayoutPanelLinks.Name = "flowLayoutPanelLinks";
            this.flowLayoutPanelLinks.Padding = new Padding(8, 0, 8, 8);
            this.flowLayoutPanelLinks.Size = new Size(277, 358);
            this.flowLayoutPanelLinks.TabIndex = 1;
            // 
            // optionsLinkLabel
            // 
            this.optionsLinkLabel.AutoSize = true;
            this.optionsLinkLabel.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(238)));
            this.optionsLinkLabel.ForeColor = Color.CornflowerBlue;
            this.optionsLinkLabel.Image = Resources.Settings;
            this.optionsLinkLabel.ImageAlign = ContentAlignment.MiddleLeft;
            this.optionsLinkLabel.LinkBehavior = LinkBehavior.HoverUnderline;
            this.optionsLinkLabel.LinkColor = Color.FromArgb(0, 151, 251);
            this.optionsLinkLabel.Location = new Point(11, 0);
            this.optionsLinkLabel.Name = "optionsLinkLabel";
            this.optionsLinkLabel.Padding = new Padding(24, 4, 4, 4);
            this.optionsLinkLabel.Size = new Size(158, 25);
            this.optionsLinkLabel.TabIndex = 0;
            this.optionsLinkLabel.TabStop = true;
            this.optionsLinkLabel.Text = "Options";
            this.optionsLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.optionsLinkLabel_LinkClicked);
            // 
            // buyOnlineButton
            // 
            this.buyOnlineButton.AutoSize = true;
            this.buyOnlineButton.BackColor = Color.Transparent;
            this.buyOnlineButton.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(238)));
            this.buyOnlineButton.ForeColor = Color.CornflowerBlue;
            this.buyOnlineButton.Image = Resources.Cart;
            this.buyOnlineButton.ImageAlign = ContentAlignment.MiddleLeft;
            this.buyOnlineButton.LinkBehavior = LinkBehavior.HoverUnderline;
            this.buyOnlineButton.LinkColor = Color.FromArgb(0, 151, 251);
            this.buyOnlineButton.Location = new Point(11, 25);
            this.buyOnlineButton.Name = "buyOnlineButton";
            this.buyOnlineButton.Padding = new Padding(24, 4, 4, 4);
            this.buyOnlineButton.Size = new Size(187, 25);
            this.buyOnlineButton.TabIndex = 0;
            this.buyOnlineButton.TabStop = true;
            this.buyOnlineButton.Text = "Buy online";
            this.buyOnlineButton.LinkClicked += new LinkLabelLinkClickedEventHandler(this.buyOnlineButton_LinkClicked);
            // 
            // contactButton
            // 
            this.contactButton.AutoSize = true;
            this.contactButton.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(238)));
            this.contactButton.ForeColor = Color.CornflowerBlue;
            this.contactButton.Image = Resources.Mail;
            this.contactButton.ImageAlign = ContentAlignment.MiddleLeft;
            this.contactButton.LinkBehavior = LinkBehavior.HoverUnderline;
            this.contactButton.LinkColor = Color.FromArgb(0, 151, 251);
            this.contactButton.Location = new Point(11, 50);
            this.contactButton.Name = "contactButton";
            this.contactButton.Padding = new Padding(24, 4, 4, 4);
            this.contactButton.Size = new Size(154, 25);
            this.contactButton.TabIndex = 0;
            this.contactButton.TabStop = true;
            this.contactButton.Text = "Contact support";
            this.contactButton.LinkClicked += new LinkLabelLinkClickedEventHandler(this.contactButton_LinkClicked);
            // 
            // panelSeparator
            // 
            this.panelSeparator.BackColor = Color.Gray;
            this.panelSeparator.Location = new Point(11, 78);
            this.panelSeparator.Name = "panelSeparator";
            this.panelSeparator.Size = new Size(262, 1);
            this.panelSeparator.TabIndex = 1;
            // 
            // findLicenseAgainButton
            // 
            this.findLicenseAgainButton.AutoSize = true;
            this.findLicenseAgainButton.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(238)));
            this.findLicenseAgainButton.ForeColor = Color.CornflowerBlue;
            this.findLicenseAgainButton.LinkBehavior = LinkBehavior.HoverUnderline;
            this.findLicenseAgainButton.LinkColor = Color.FromArgb(0, 151, 251);
            this.findLicenseAgainButton.Location = new Point(11, 82);
            this.findLicenseAgainButton.Name = "findLicenseAgainButton";
            this.findLicenseAgainButton.Padding = new Padding(24, 4, 4, 4);
            this.findLicenseAgainButton.Size = new Size(172, 25);
            this.findLicenseAgainButton.TabIndex = 0;
            this.findLicenseAgainButton.TabStop = true;
            this.findLicenseAgainButton.Text = "Find license again";
            this.findLicenseAgainButton.LinkClicked += new LinkLabelLinkClickedEventHandler(this.findLicenseAgainButton_LinkClicked);
            // 
            // manageLicensesLabel
            // 
            this.manageLicensesLabel.AutoSize = true;
            this.manageLicensesLabel.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(238)));
            this.manageLicensesLabel.ForeColor = Color.CornflowerBlue;
            this.manageLicensesLabel.LinkBehavior = LinkBehavior.HoverUnderline;
            this.manageLicensesLabel.LinkColor = Color.FromArgb(0, 151, 251);
            this.manageLicensesLabel.Location = new Point(11, 107);
            this.manageLicensesLabel.Name = "manageLicensesLabel";
            this.manageLicensesLabel.Padding = new Padding(24, 4, 4, 4);
            this.manageLicensesLabel.Size = new Size(185, 25);
            this.manageLicensesLabel.TabIndex = 0;
            this.manageLicensesLabel.TabStop = true;
            this.manageLicensesLabel.Text = "Manage licenses";
            this.manageLicensesLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.manageLicensesLabel_LinkClicked);
            // 
            // loadLicenseLabel
            // 
            this.loadLicenseLabel.AutoSize = true;
            this.loadLicenseLabel.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(238)));
            this.loadLicenseLabel.ForeColor = Color.CornflowerBlue;
            this.loadLicenseLabel.Image = Resources.Key;
            this.loadLicenseLabel.ImageAlign = ContentAlignment.MiddleLeft;
            this.loadLicenseLabel.LinkBehavior = LinkBehavior.HoverUnderline;
            this.loadLicenseLabel.LinkColor = Color.FromArgb(0, 151, 251);
            this.loadLicenseLabel.Location = new Point(11, 132);
            this.loadLicenseLabel.Name = "loadLicenseLabel";
            this.loadLicenseLabel.Padding = new Padding(24, 4, 4, 4);
            this.loadLicenseLabel.Size = new Size(156, 25);
            this.loadLicenseLabel.TabIndex = 0;
            this.loadLicenseLabel.TabStop = true;
            this.loadLicenseLabel.Text = "Enter license";
            this.loadLicenseLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.loadLicenseLinkLabel_LinkClicked);
            // 
            // enterLicenseLabel
            // 
            this.enterLicenseLabel.AutoSize = true;
            this.enterLicenseLabel.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(238)));
            this.enterLicenseLabel.ForeColor = Color.CornflowerBlue;
            this.enterLicenseLabel.Image = Resources.Key;
            this.enterLicenseLabel.ImageAlign = ContentAlignment.MiddleLeft;
            this.enterLicenseLabel.LinkBehavior = LinkBehavior.HoverUnderline;
            this.enterLicenseLabel.LinkColor = Color.FromArgb(0, 151, 251);
            this.enterLicenseLabel.Location = new Point(11, 157);
            this.enterLicenseLabel.Name = "enterLicenseLabel";
            this.enterLicenseLabel.Padding = new Padding(24, 4, 4, 4);
            this.enterLicenseLabel.Size = new Size(150, 25);
            this.enterLicenseLabel.TabIndex = 0;
            this.enterLicenseLabel.TabStop = true;
            this.enterLicenseLabel.Text = "Update license";
            this.enterLicenseLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.enterLicenseLabel_Click);
            // 
            // checkBoxStartPageOnStartup
            // 
            this.checkBoxStartPageOnStartup.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.checkBoxStartPageOnStartup.AutoSize = true;
            this.checkBoxStartPageOnStartup.Checked = true;
            this.checkBoxStartPageOnStartup.CheckState = CheckState.Checked;
            this.checkBoxStartPageOnStartup.FlatAppearance.BorderSize = 2;
            this.checkBoxStartPageOnStartup.FlatStyle = FlatStyle.Flat;
            this.checkBoxStartPageOnStartup.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.checkBoxStartPageOnStartup.ForeColor = Color.White;
            this.checkBoxStartPageOnStartup.Location = new Point(19, 464);
            this.checkBoxStartPageOnStartup.Name = "checkBoxStartPageOnStartup";
            this.checkBoxStartPageOnStartup.Size = new Size(138, 17);
            this.checkBoxStartPageOnStartup.TabIndex = 0;
            this.checkBoxStartPageOnStartup.Text = "Show page on startup";
            this.checkBoxStartPageOnStartup.UseVisualStyleBackColor = true;
            this.checkBoxStartPageOnStartup.CheckedChanged += new EventHandler(this.checkBoxStartPageOnStartup_CheckedChanged);
            // 
            // webBrowserRight
            // 
            this.webBrowserRight.AllowWebBrowserDrop = false;
            this.webBrowserRight.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.webBrowserRight.IsWebBrowserContextMenuEnabled = false;
            this.webBrowserRight.Location = new Point(0, 89);
            this.webBrowserRight.Margin = new Padding(0);
            this.webBrowserRight.MinimumSize = new Size(20, 20);
            this.webBrowserRight.Name = "webBrowserRight";
            this.webBrowserRight.ScriptErrorsSuppressed = true;
            this.webBrowserRight.Size = new Size(451, 411);
            this.webBrowserRight.TabIndex = 9;
            this.webBrowserRight.WebBrowserShortcutsEnabled = false;
            // 
            // pictureBoxIcon
            // 
            this.pictureBoxIcon.Location = new Point(9, 11);
            this.pictureBoxIcon.Name = "pictureBoxIcon";
            this.pictureBoxIcon.Size = new Size(32, 32);
            this.pictureBoxIcon.TabIndex = 7;
            this.pictureBoxIcon.TabStop = false;
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.labelVersion.ForeColor = Color.FromArgb(64, 64, 64);
            this.labelVersion.Location = new Point(50, 40);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new Size(66, 12);
            this.labelVersion.TabIndex = 8;
            this.labelVersion.Text = "Product";
            // 
            // labelProductName
            // 
            this.labelProductName.AutoSize = true;
            this.labelProductName.Font = new Font("Segoe UI", 18F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.labelProductName.ForeColor = Color.Black;
            this.labelProductName.Location = new Point(47, 15);
            this.labelProductName.Name = "labelProductName";
            this.labelProductName.Size = new Size(134, 25);
            this.labelProductName.TabIndex = 8;
            this.labelProductName.Text = "Product";
            // 
            // timerRefresh
            // 
            this.timerRefresh.Tick += new EventHandler(this.timerRefresh_Elapsed);
            // 
            // PhpToolsStartPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.BackgroundImageLayout = ImageLayout.None;
            this.Controls.Add(this.splitContainer);
            this.Margin = new Padding(0);
            this.MinimumSize = new Size(480, 320);
            this.Name = "PhpToolsStartPage";
            this.Size = new Size(735, 500);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel1.PerformLayout();
            this.splitContainer.Panel2.ResumeLayout(false);
            this.splitContainer.Panel2.PerformLayout();
            ((ISupportInitialize)(this.splitContainer)).EndInit();
            this.splitContainer.ResumeLayout(false);
            this.flowLayoutPanelLinks.ResumeLayout(false);
            this.flowLayoutPanelLinks.PerformLayout();
            ((ISupportInitialize)(this.pictureBoxIcon)).EndInit();
            this.ResumeLayout(false);
        }

        private Package Owner {
            get {
                // Host of the first package. This throws InvalidOperationException if no packages
                // were found.
                return _licenses.First().Host;
            }
        }

        /// <summary>   Gets the current license. </summary>
        /// <value> A License. </value>
        private LicensedPackage PackageLicense {
            get {
                // Throws InvalidOperationException if no package is marked as the current license.
                return _licenses.First(e => e.IsCurrentLicense);
            }
        }

        private Font AboutPageFont {
            get { return _aboutPageFont ?? (_aboutPageFont = new Font(@"Segoe UI", 11, FontStyle.Bold, GraphicsUnit.Pixel, 238)); }
        }

        /// <summary>
        /// Builds one tab at x = position, y = 64. It is sized to its upper-cased text plus 6 px
        /// padding on each side, and position advances by that width so tabs line up left to right.
        /// For example, text measuring 80×15 at position 8 gives a 92×27 label, and position
        /// becomes 100. Tag holds the content generator that runs on click.
        /// </summary>
        private LinkLabel CreatePage(string text, Func<string> fillcontrol, ref int position) {
            var linklabel = new LinkLabel() {
                AutoSize = false,
                Font = AboutPageFont,
                LinkBehavior = LinkBehavior.NeverUnderline,
            };
            linklabel.LinkColor = linklabel.VisitedLinkColor = linklabel.DisabledLinkColor = _inactiveLinkColor;
            linklabel.Padding = new Padding(6);
            linklabel.MouseEnter += linkLabelMouseEnter;
            linklabel.MouseLeave += linkLabelMouseLeave;
            linklabel.Click += linkLabelClickInternal;
            linklabel.TabStop = false;
            linklabel.Text = text.ToUpper();
            linklabel.Tag = fillcontrol;
            linklabel.Location = new Point(position, 64);
            int horz_padding = linklabel.Padding.Left + linklabel.Padding.Right;
            int vert_padding = linklabel.Padding.Top + linklabel.Padding.Bottom;
            var size = TextRenderer.MeasureText(linklabel.Text, linklabel.Font);
            linklabel.Size = new Size(size.Width + horz_padding, size.Height + vert_padding);
            position += linklabel.Size.Width;
            return linklabel;
        }

        private void linkLabelClickInternal(object sender, EventArgs e) {
            linkLabelClickInternal((LinkLabel)sender);
        }

        /// <summary>
        /// Content is generated again on every click. A missing Tag or a null result shows an empty
        /// page, and colours change only when a different tab is chosen.
        /// </summary>
        private void linkLabelClickInternal(LinkLabel sender) {
            if (sender == null) throw new ArgumentNullException(@"sender");

            Func<string> fillcontrol = sender.Tag as Func<string>;
            webBrowserRight.DocumentText = (fillcontrol != null ? fillcontrol() : null) ?? string.Empty;

            if (_selectedLinkLabel != sender) {
                if (_selectedLinkLabel != null) _selectedLinkLabel.LinkColor = _inactiveLinkColor;
                _selectedLinkLabel = sender;
                _selectedLinkLabel.LinkColor = _activeLinkColor;
            }
        }

        private static string ImageTag(string file) {
            string allText = File.ReadAllText(file);
            string datadir = Path.GetDirectoryName(file);

            // src="...images/..." -> src="file://datadir/...images/..."
            allText = allText.Replace(@"src=""../images/", @"src=""file://" + datadir + @"/../images/");

            return allText;
        }

        /// <summary>
        /// Turns the changelog into What's New HTML. Each update node that has a version gets a
        /// heading, an optional short-format release date, one item per child node holding that
        /// node's inner XML, and a footer. Nodes without a version are skipped, and a null document
        /// yields null, which the click handler shows as an empty page.
        /// </summary>
        private static string GetXmlString(XmlDocument xml) {
            if (xml == null) return null;

            var sb = new StringBuilder(32768);
            sb.Append(@"<div id='whatsnew'>");

            foreach (var feature in xml.GetUpdateNodes()) {
                var v = feature.GetVersion();
                if (v != null) {
                    sb.AppendFormat(Resources.StartPage_WhatsNewHeadingTemplate, v.ToString(3));

                    var date = feature.GetReleaseDate();
                    if (date != null) {
                        sb.AppendFormat(Resources.StartPage_WhatsNewHeadingTemplateDatePart, date.Value.ToString("d"));
                    }

                    sb.Append(Resources.StartPage_WhatsNewHeadingTemplateClose);

                    // child items:
                    foreach (var item in feature.ChildNodes.OfType<XmlNode>()) {
                        sb.AppendFormat(Resources.StartPage_WhatsNewItemTemplate, item.InnerXml);
                    }
                    sb.Append(Resources.StartPage_WhatsNewFooterTemplate);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Restores the inactive colour when the mouse leaves, except on the selected tab, which
        /// keeps its highlight.
        /// </summary>
        private void linkLabelMouseLeave(object sender, EventArgs e) {
            if (!object.ReferenceEquals(sender, _selectedLinkLabel)) {
                ((LinkLabel)sender).LinkColor = _inactiveLinkColor;
            }
        }

        private void linkLabelMouseEnter(object sender, EventArgs e) {
            ((LinkLabel)sender).LinkColor = _activeLinkColor;
        }

        /// <summary>
        /// Returns the digits '0' through '9', which UpdateSettings trims from the front of file
        /// names so a numeric prefix can set the order without showing up. For example, "2
        /// Features.htm" becomes "Features".
        /// </summary>
        private static char[] GetOrderChars() { return Enumerable.Range(0, 10).Select(x => (char)(x + 48)).ToArray(); }

        /// <summary>
        /// Creates one tab per top-level *.htm file in the StartPage folder, in the order GetFiles
        /// returns them, then an optional changelog tab, and finally selects a default page.
        /// Directory.GetFiles throws if that folder does not exist.
        /// </summary>
        private void UpdateSettings(Control sidebar) {
            var links = new System.Collections.Generic.List<LinkLabel>();
            string dir = Path.Combine(Path.GetDirectoryName(typeof(PhpToolsStartPage).Assembly.Location), @"StartPage");
            int position = 8;
            LinkLabel whats_new = null;
            foreach (var file in Directory.GetFiles(dir, @"*.htm", SearchOption.TopDirectoryOnly)) {
                string title = Path.GetFileNameWithoutExtension(file).TrimStart(GetOrderChars());
                // Each lambda captures its own path, and the file is read from disk on every click
                // rather than once here.
                string filepath = file;

                var link = CreatePage(title.Trim(), () => ImageTag(filepath), ref position);
                links.Add(link);

                // The file whose title is What's New becomes the default page.
                if (title.Equals(@"what's new", StringComparison.OrdinalIgnoreCase))
                    whats_new = link;
            }

            // add What's New if IPackageChangelogProvider implemented (must be the last item):
            var packageProvider = PackageLicense.ChangelogProvider;
            // The changelog tab comes after all file tabs, and ChangeLogXml is read again each
            // time the tab is clicked.
            if (packageProvider != null) {
                Func<string> fillcontrol = () => GetXmlString(packageProvider.ChangeLogXml);
                var link = CreatePage(Resources.StartPage_WhatsNew2, fillcontrol, ref position);
                links.Add(link);
            }

            // default selected page:
            if (whats_new == null && links.Count > 0) whats_new = links[0];
            // The default is the What's New file, or else the first tab, which is the changelog
            // tab only when there are no files. With no tabs at all, the browser stays empty.
            if (whats_new != null) linkLabelClickInternal(whats_new);

            // Add them to the UI.
            sidebar.SuspendLayout();
            // Tabs sit at y = 64, between the product header and the browser, which starts at y =
            // 89.
            sidebar.Controls.AddRange(links.ToArray());
            sidebar.ResumeLayout(true);
        }

        /// <summary>
        /// A valid license returns its info text. An Invalid status formats the status argument
        /// into the message. NotFound returns null, which leaves the label empty. Any other status
        /// is reported with its numeric code.
        /// </summary>
        private static string GetLicenseInfo(LicensedPackage package) {
            if (package.License.IsValid)
                return package.License.GetInfoText(31);
            switch (package.License.Status) {
                case LicenseInfo.State.Invalid: return string.Format(Resources.StartPage_LicenseStatusFmt, package.License.StatusArgument);
                case LicenseInfo.State.NotFound: return null;
                default: return string.Format(Resources.StartPage_UnknownLicenseStatusFmt, (int)package.License.Status);
            }
        }

        /// <summary>
        /// Updates the UI according to current license status.
        /// </summary>
        public void UpdateUI() {
            // Calls from the thread pool or the timer are sent through Invoke to the control's
            // thread, then this call returns.
            if (this.InvokeRequired) {
                this.Invokeopenfile(UpdateUI);
                return;
            }

            var license = this.PackageLicense;
            bool valid_license = license.License.IsValid;
            bool isDemoLicense = license.License.IsTrial;

            // Label value according to license status
            labelLicenseUser.Text = isDemoLicense ? Resources.StartPage_TrialLicenseLabledComponent : Resources.StartPage_ValidLicenseLabeledComponent;

            // License info value
            licenseInfoLabel.Text = GetLicenseInfo(license);

            // Product icon, name and version
            pictureBoxIcon.Image = license.ProductIcon.ToBitmap();
            labelProductName.Text = license.ProductName;
            labelVersion.Text = "Version " + license.ProductVersion;

            optionsLinkLabel.Visible = _optionsPageType != null;

            // Buttons change according to license existence
            bool noValidLicense = !valid_license;
            // Without a valid license, the links to enter, manage and find a license are shown.
            loadLicenseLabel.Visible = noValidLicense;
            manageLicensesLabel.Visible = noValidLicense;
            findLicenseAgainButton.Visible = noValidLicense;

            // Find license again is enabled only while the current license's status is NotFound.
            // The background search disables it, and this line sets it again afterwards.
            findLicenseAgainButton.Enabled = noValidLicense && _licenses.Any(e => e.IsCurrentLicense && e.License.Status == LicenseInfo.State.NotFound);

            // For a valid license, Update license appears when no overuse date is set or that date
            // is under 30 days away, which includes dates already past. For example, 10 days ahead
            // gives 10 < 30, so the link shows; 45 days ahead hides it.
            enterLicenseLabel.Visible = valid_license && (
                (license.License.AllowedToOveruse.HasValue == false) ||
                ((license.License.AllowedToOveruse.Value - DateTime.UtcNow).TotalDays < 30));

            // Setup UI refresh
            timerRefresh.Enabled = noValidLicense;
            // The timer runs only while no license is valid, so a key activated elsewhere is
            // picked up within six hours.
            timerRefresh.Interval = 21600000; // 6*60*60*1000 ms = 6 hours
        }

        // events
        private void optionsLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            Owner.ShowOptionPage(_optionsPageType);
        }

        private void buyOnlineButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            Process.Start(Resources.URL_Purchase);
        }

        private void contactButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            // The product version is appended to the support address. If no handler can open it,
            // the exception message is shown instead of being thrown.
            string mailto = Resources.Str_URL_Support + PackageLicense.ProductVersion;
            try {
                Process.Start(mailto);
            }
            catch (Exception ex) {
                MessageBox.Show(this, string.Format(Resources.StartPage_CannotOpenMailFmt, ex.Message), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void loadLicenseLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            ActivateLicenseComplete.Show(PackageLicense, null, false);
        }

        private void manageLicensesLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            Process.Start(this.PackageLicense.License.ManagementUrl);
        }

        // UI
        private void Invokeopenfile(Action action) {
            // Invoke is synchronous, so the calling thread waits until the UI thread has run the
            // action.
            this.Invoke(action);
        }

        /// <summary>
        /// The download runs off the UI thread so the page stays responsive. licenseLinkClick
        /// handles the result.
        /// </summary>
        private void findLicenseAgainButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            // search for the license on a background thread
            ThreadPool.QueueUserWorkItem(licenseLinkClick);
        }

        private void timerRefresh_Elapsed(object sender, EventArgs e) {
            // Checks the license again so a newly activated key updates the page.
            this.Invokeopenfile(UpdateUI); // update if new license key has been activated
        }

        private void checkBoxStartPageOnStartup_CheckedChanged(object sender, EventArgs e) {
            PackageLicense.ShowStartPageOnStartup = checkBoxStartPageOnStartup.Checked;
        }

        private void labelInvalidLicense_Click(object sender, EventArgs e) {
            // Clicking the info text opens activation only while the license is invalid.
            if (!PackageLicense.License.IsValid)
                ActivateLicenseComplete.Show(PackageLicense, null, false);
        }

        private void enterLicenseLabel_Click(object sender, LinkLabelLinkClickedEventArgs e) {
            ActivateLicenseComplete.Show(PackageLicense, Resources.StartPage_UpdateLicenseHeadingTextFmt, false);
        }

        /// <summary>
        /// Runs on a thread-pool thread. It first disables the button on the UI thread, then tries
        /// a download. A false result is turned into InvalidOperationException so it reaches the
        /// generic not-found message. A WebException shows the retry dialog with the service's last
        /// error instead. The finally block always refreshes the UI, which sets the button's state
        /// again from the new license status.
        /// </summary>
        private void licenseLinkClick(object state) {
            Invokeopenfile(() => findLicenseAgainButton.Enabled = false);
            try {
                if (!this.PackageLicense.License.TryDownloadLicense()) {
                    throw new InvalidOperationException();
                }
            }
            catch (WebException) {
                // service offline
                this.Invokeopenfile(() => RetryMessage.ShowRetryMessage(this, this.PackageLicense.License.LastErrorMessage));
            }
            catch (Exception ex) {
                MessageBox.Show(this, Resources.StartPage_LicenseNotFound + Environment.NewLine +
                    ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            finally {
                this.Invokeopenfile(UpdateUI);
            }
        }
    }
}
