/*
 * Collects usage statistics and error data inside the IDE and lets the user send them, with an
 * optional screenshot, as gzip-compressed XML in one HTTP POST. The package registers a menu
 * command and an unhandled-exception hook, and both reach the exported feedback service. That
 * service owns one PhpFeedbackStats instance. It records counters, exceptions and log messages
 * there, captures the screen and opens FeedbackDialog over the main window. The dialog checks the
 * e-mail, copies the form fields into the shared stats and calls Send, which gathers environment,
 * statistics and license tags, serializes them and posts them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Shell.Interop;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Immutable;
using Microsoft.VisualStudio.Threading;




namespace Renvilia.VisualStudio.Feedback
{
    /// <summary>
    /// Feedback form for PHP Tools.
    /// </summary>
    public class FeedbackDialog : Form
    {
        /// <summary>
        /// The stats object is shared with the service that opened the dialog. The OK handler
        /// writes subject, text, mail and the screenshot choice into it, so those values remain
        /// after the dialog closes.
        /// </summary>
        private readonly PhpFeedbackStats/*!*/_stats;


        private System.ComponentModel.IContainer components;
        private Label lblSubject;
        private ComboBox comboSubject;
        private Label lblText;
        private TextBox txtText;
        private Label lblEmail;
        private TextBox txtEmail;
        private CheckBox checkIncludeScreenshot;
        private PictureBox imgScreenshot;
        private Label lblNotes;
        private Button btnOk;


        internal FeedbackDialog(PhpFeedbackStats/*!*/stats)
        {
            _stats = stats;
            InitializeComponent();

            // use system font (new form uses Tahoma 8.25 -> should use MS Shell Dlg 2 in WindowsXP):
            this.Font = ShellUtils.GetHostUIFont();

            // The preview starts with the bitmap the caller captured. That bitmap is null when
            // capture failed, which leaves the picture box empty.
            imgScreenshot.Image = stats.ScreenshotBitmap;

            // A crash report offers a single subject, so the user cannot relabel it; otherwise
            // five choices are listed. SelectedIndex 0 then selects "Feedback" or "Crash report".
            comboSubject.Items.AddRange((stats.CrashException == null)
                ? (new string[] { "Feedback", "Report a bug", "Missing feature", "Question", "Crash report" })
                : (new string[] { "Crash report" }));
            comboSubject.SelectedIndex = 0;

            // The Load event runs later and replaces this value with the IDE mail, or with an
            // empty string.
            txtEmail.Text = stats.FeedbackMail;

            if (stats.CrashException != null)
            {
                this.Text = "Crash Report";
            }
        }


        /// <summary>
        /// Validates e-mail address.
        /// </summary>
		public bool IsValidEmail(string emailaddress)
		{
			try
			{
				// The MailAddress constructor throws FormatException for a malformed address. The
				// object is discarded; only whether it throws matters. A null or empty argument
				// throws a different exception type, so callers check for empty first, as
				// btnOk_Click does.
				var emailCheck = new System.Net.Mail.MailAddress(emailaddress);
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
        }


        /// <summary>
        /// Checks run in order. A non-empty but malformed e-mail silently puts focus back in the
        /// box. Text without an e-mail shows a warning. Empty text with an empty e-mail passes, and
        /// a report is sent without contact data.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            var feedback = txtText.Text.Trim();
            var email = txtEmail.Text.Trim();

            // validate email address
            if (!string.IsNullOrEmpty(email) && !IsValidEmail(email))
            {
                txtEmail.Focus();
                txtEmail.SelectAll();
                return;
            }

            if (feedback.Length != 0 && email.Length == 0)
            {
                MessageBox.Show(this, "Please enter your email so we could contact you back.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtEmail.Focus();
                txtEmail.SelectAll();
                return;
            }

            // update stats
            _stats.FeedbackSubject = comboSubject.Text;
            _stats.FeedbackText = feedback;
            _stats.FeedbackMail = email;

            // Unchecking removes the bitmap from the shared stats, so AddStatsTags finds null and
            // writes no screenshot tag. The service captures a fresh bitmap before the next
            // dialog.
            if (!checkIncludeScreenshot.Checked)
            {
                _stats.ScreenshotBitmap = null;
            }

            try
            {
                // Send runs synchronously on this thread. The button stays disabled meanwhile, and
                // the finally block restores it and the cursor whether sending succeeded or threw.
                btnOk.Enabled = false;
                this.Cursor = Cursors.WaitCursor;

                _stats.Send();

                MessageBox.Show(this, "Thank you for your message.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

                this.Close();
            }
            catch (Exception ex)
            {
                // Any exception from Send lands here, including network and timeout errors from
                // the HTTP request. The dialog stays open so the user can retry.
                MessageBox.Show(this, "There was an error sending feedback online.\nPlease try again later, check your Internet connection or use contact information at www.vendor.example.\n\n" + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                btnOk.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Only the preview changes here; btnOk_Click reads the checkbox to decide whether the
        /// bitmap is dropped.
        /// </summary>
        private void checkIncludeScreenshot_CheckedChanged(object sender, EventArgs e)
        {
            imgScreenshot.Image = (checkIncludeScreenshot.Checked) ? _stats.ScreenshotBitmap : null;
        }

        private void FeedbackDialog_Load(object sender, EventArgs e)
        {
            // Load fires after the constructor, so this overwrites the mail copied from the stats.
            // A null IDE mail becomes an empty string, and btnOk_Click then requires an address if
            // text was entered.
            txtEmail.Text = ShellUtils.IdeMail ?? string.Empty;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FeedbackDialog));
            this.lblSubject = new System.Windows.Forms.Label();
            this.comboSubject = new System.Windows.Forms.ComboBox();
            this.lblText = new System.Windows.Forms.Label();
            this.txtText = new System.Windows.Forms.TextBox();
            this.lblEmail = new System.Windows.Forms.Label();
            this.txtEmail = new System.Windows.Forms.TextBox();
            this.checkIncludeScreenshot = new System.Windows.Forms.CheckBox();
            this.imgScreenshot = new System.Windows.Forms.PictureBox();
            this.lblNotes = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.imgScreenshot)).BeginInit();
            this.SuspendLayout();
            // 
            // lblSubject
            // 
            resources.ApplyResources(this.lblSubject, "lblSubject");
            this.lblSubject.Name = "lblSubject";
            // 
            // comboSubject
            // 
            resources.ApplyResources(this.comboSubject, "comboSubject");
            this.comboSubject.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboSubject.FormattingEnabled = true;
            this.comboSubject.Name = "comboSubject";
            // 
            // lblText
            // 
            resources.ApplyResources(this.lblText, "lblText");
            this.lblText.Name = "lblText";
            // 
            // txtText
            // 
            this.txtText.AcceptsReturn = true;
            this.txtText.AcceptsTab = true;
            resources.ApplyResources(this.txtText, "txtText");
            this.txtText.Name = "txtText";
            // 
            // lblEmail
            // 
            resources.ApplyResources(this.lblEmail, "lblEmail");
            this.lblEmail.Name = "lblEmail";
            // 
            // txtEmail
            // 
            resources.ApplyResources(this.txtEmail, "txtEmail");
            this.txtEmail.Name = "txtEmail";
            // 
            // checkIncludeScreenshot
            // 
            resources.ApplyResources(this.checkIncludeScreenshot, "checkIncludeScreenshot");
            this.checkIncludeScreenshot.Checked = true;
            this.checkIncludeScreenshot.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkIncludeScreenshot.Name = "checkIncludeScreenshot";
            this.checkIncludeScreenshot.UseVisualStyleBackColor = true;
            this.checkIncludeScreenshot.CheckedChanged += new System.EventHandler(this.checkIncludeScreenshot_CheckedChanged);
            // 
            // imgScreenshot
            // 
            resources.ApplyResources(this.imgScreenshot, "imgScreenshot");
            this.imgScreenshot.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.imgScreenshot.Name = "imgScreenshot";
            this.imgScreenshot.TabStop = false;
            // 
            // lblNotes
            // 
            resources.ApplyResources(this.lblNotes, "lblNotes");
            this.lblNotes.Name = "lblNotes";
            // 
            // btnOk
            // 
            resources.ApplyResources(this.btnOk, "btnOk");
            this.btnOk.Name = "btnOk";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // FeedbackDialog
            // 
            this.AcceptButton = this.btnOk;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.lblNotes);
            this.Controls.Add(this.imgScreenshot);
            this.Controls.Add(this.checkIncludeScreenshot);
            this.Controls.Add(this.txtEmail);
            this.Controls.Add(this.lblEmail);
            this.Controls.Add(this.txtText);
            this.Controls.Add(this.lblText);
            this.Controls.Add(this.comboSubject);
            this.Controls.Add(this.lblSubject);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FeedbackDialog";
            this.Load += new System.EventHandler(this.FeedbackDialog_Load);
            ((System.ComponentModel.ISupportInitialize)(this.imgScreenshot)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}

namespace Renvilia.VisualStudio.Feedback
{
    /// <summary>
    /// Represents the entry point of the module.
    /// </summary>
    [PackageRegistrationAttribute(UseManagedResourcesOnly = true, RegisterUsing = RegistrationMethod.CodeBase, AllowsBackgroundLoading = true)]
    [ProvideMenuResource(1000, 1)]
    [Guid("13067D8B-1AA7-459B-8FDF-1F5DF52A2A9B")]
    public sealed class FeedbackPackage : AsyncPackage
    {
        public FeedbackPackage()
        {

        }

        protected override async System.Threading.Tasks.Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Every later step, including the menu-service lookup, command registration and the
            // AppDomain subscription, runs on the main thread after this await. The token cancels
            // the switch if loading is cancelled.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            await base.InitializeAsync(cancellationToken, progress);

            await GuardedOperations.CallAsync(this, async () =>
            {
                var menuService = await GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
                // Without the menu service no command is added, but the unhandled-exception hook
                // below is still subscribed.
                if (menuService != null)
                {
                    // The command is identified by this ID together with the fixed command-set
                    // GUID in AddMenuHandler. The pair must match the menu resource declared on
                    // the class for the menu item to reach OnGiveFeedback.
                    AddMenuHandler(menuService, Constants.cmdidGiveFeedback, OnGiveFeedback);
                }

                // report unhandled exceptions
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            });
        }

        /// <summary>
        /// Raised for unhandled exceptions from any code in the AppDomain, on the thread that
        /// threw. Only exceptions IsRenviliaException matches open the crash dialog; a
        /// non-Exception object becomes null and is ignored.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (PhpFeedbackStats.IsRenviliaException(e.ExceptionObject as Exception))
            {
                Services.IFeedbackService.ShowCrashDialog(e.ExceptionObject as Exception);
            }
        }

        /// <summary>
        /// Add a command handler for the given command ID.
        /// </summary>
        static void AddMenuHandler(OleMenuCommandService/*!*/service, uint commandId, EventHandler handler)
        {
            // Every command added through this helper shares this command-set GUID; only the
            // numeric ID tells them apart.
            var id = new CommandID(new Guid("F334225A-8E65-43EF-83EB-CA6F0D6A9B2F"), (int)commandId);
            // Enabled and Visible are set once here, and no status handler changes them later.
            service.AddCommand(new MenuCommand(handler, id) { Enabled = true, Visible = true });
        }

        void OnGiveFeedback(object sender, EventArgs args)
        {
            // Show feedback and message boxes on main thread.
            Services.IFeedbackService.ShowFeedbackDialog();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}

namespace Renvilia.VisualStudio.Feedback
{
    /// <summary>
    /// Accumulates per-session data (feature counters, recent exceptions, log messages) plus the
    /// current form fields and screenshot, and Send turns it into one posted report. Each
    /// collection is locked on itself while HitCounter, ReportException or ReportMessage change it.
    /// </summary>
    internal sealed class PhpFeedbackStats
    {
        private struct LogMessage
        {
            public DateTime TimeUtc;
            public string Message;
            public string Source;

            public override string ToString()
            {
                // Produces "time; source; message", with the time in the sortable "s" pattern
                // yyyy-MM-ddTHH:mm:ss. SerializeTags uses this as the text of each LogMessage
                // element.
                return string.Format("{0}; {1}; {2}", TimeUtc.ToString("s"), Source, Message);
            }
        }

        /// <summary>
        /// Maximal number of exceptions stored.
        /// </summary>
        const int MaxExceptionCount = 100;

        /// <summary>
        /// Maximal number of messages stored.
        /// </summary>
        const int MaxMessagesCount = 1000;

        /// <summary>
        /// URL for feedback online application; settable so a host or test can point it elsewhere.
        /// </summary>
        internal static string ApiUrl { get; set; } = @"https://api.vendor.example/license/Feedback.aspx";

        /// <summary>
        /// Set once in the constructor. AddStatsTags reports the time since then as run-time in
        /// TimeSpan format, such as "01:02:03.4560000".
        /// </summary>
        readonly DateTime _startTimeUtc;
        /// <summary>
        /// The ordinal comparer means feature names differing only in case are counted separately.
        /// </summary>
        readonly Dictionary<string, int> _counters = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Oldest entries come first. ReportException trims the list to MaxExceptionCount, and
        /// _messages is trimmed the same way to MaxMessagesCount.
        /// </summary>
        readonly List<Exception> _exceptions = new List<Exception>();
        readonly List<LogMessage> _messages = new List<LogMessage>();

        public PhpFeedbackStats()
        {
            this._startTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// The service sets this before each dialog, and the dialog clears it when the user
        /// unchecks the screenshot box.
        /// </summary>
        public Bitmap ScreenshotBitmap { get; set; }

        // user feedback form
        public string FeedbackSubject { get; set; }
        public string FeedbackText { get; set; }
        public string FeedbackMail { get; set; }
        public string IdeMail => ShellUtils.IdeMail;

        // crash dump
        public Exception CrashException { get; set; }

        /// <summary>
        /// Tests the text of Source followed by StackTrace; either one being null adds nothing, so
        /// an exception that was never thrown is judged by Source alone. A case-sensitive "Graph"
        /// becomes "." before lowercasing, and any one of the three substrings makes it match. Null
        /// input returns false.
        /// </summary>
        public static bool IsRenviliaException(Exception exception)
        {
            if (exception != null)
            {
                // trace renvilia exceptions only
                var source = (exception.Source + exception.StackTrace)
                    .Replace("Graph", ".")
                    .ToLowerInvariant();
                if (source.Contains("php") || source.Contains("phalanger") || source.Contains("renvilia"))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Maps the shell's numeric SKU edition to a name by range: 1000–1999 is standard,
        /// 2000–2999 professional, 3000 and up enterprise, and exactly 500 express.
        /// </summary>
        sealed class VSAppId
        {
            private readonly int _sku;

            public bool IsStandardSku => 1000 <= SkuEdition() && SkuEdition() < 2000;

            public bool IsProfessionalSku => 2000 <= SkuEdition() && SkuEdition() < 3000;

            public bool IsEnterpriseSku => 3000 <= SkuEdition();

            /// <summary>
            /// 2100 also falls in the professional range, so SkuName reports "professional" while
            /// AddEnvironmentTags adds a separate academic flag.
            /// </summary>
            public bool IsAcademicSku => SkuEdition() == 2100;

            public bool IsExpressSku => SkuEdition() == 500;

            public string SkuName
            {
                get
                {
                    if (IsStandardSku) return "standard";
                    if (IsProfessionalSku) return "professional";
                    if (IsEnterpriseSku) return "enterprise";
                    if (IsExpressSku) return "express";
                    // Values in no range fall back to the SKUEdition enum name; a value the enum
                    // does not define prints as its digits.
                    return ((SKUEdition)SkuEdition()).ToString();
                }
            }

            public VSAppId(int sku)
            {
                _sku = sku;
            }

            public int SkuEdition()
            {
                return _sku;
            }
        }

        /// <summary>
        /// Returns the host executable's full file version string followed by ", " and its language
        /// name, not just the major part.
        /// </summary>
        static string GetCurrentProcessMajorVersion()
        {
            var module = System.Diagnostics.Process.GetCurrentProcess().MainModule;
            return module.FileVersionInfo.FileVersion.ToString() + ", " + module.FileVersionInfo.Language;
        }

        /// <summary>
        /// Fills tags that describe the IDE, OS, solution and loaded packages. Nothing here catches
        /// shell or DTE failures, so one failing call skips the remaining steps; Send catches that
        /// and keeps the tags already added.
        /// </summary>
        static void AddEnvironmentTags(Dictionary<string, object> tags)
        {
            if (tags == null) throw new ArgumentNullException(nameof(tags));

            var dte = Services.DTE;
            var shell = Services.IVsShell;

            // VS SKU
            object val;
            // The HRESULT is ignored; the value is used only when it is a boxed int, so a failed
            // or missing property adds no tag.
            shell.GetProperty((int)__VSSPROPID2.VSSPROPID_SKUEdition, out val);
            if (val is int)
            {
                var id = new VSAppId((int)val);
                tags["SKU"] = id.SkuName;
                if (id.IsAcademicSku) tags["academic"] = true;
            }

            // SubSKU
            shell.GetProperty((int)__VSSPROPID2.VSSPROPID_SubSKUEdition, out val);
            if (val is int)
            {
                tags["SubSKU"] = (SubSKUEdition)(int)val;
            }

            // Is elevated?
            var shell3 = shell as IVsShell3;
            // IVsShell3 is optional, so the elevated tag is added only when the cast succeeds and
            // the call returns S_OK.
            if (shell3 != null && shell3.IsRunningElevated(out var elevated) == VSConstants.S_OK)
            {
                tags["elevated"] = elevated;
            }

            // VS.MajorVersion
            tags["vs-version"] = GetCurrentProcessMajorVersion();

            tags["version"] = AssemblyVersionInfo.Version;

            tags["os-version"] = string.Format("{0}.{1}", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor);
            tags["os-build"] = Environment.OSVersion.Version.ToString();
            tags["os-64bit"] = Environment.Is64BitOperatingSystem;
            tags["cpu-count"] = Environment.ProcessorCount;
            tags["os-pagesize"] = Environment.SystemPageSize;
            // Starts as the OS account name and is replaced below when the registry holds a
            // non-empty registered user name.
            tags["username"] = Environment.UserName;
            tags["workingset"] = Environment.WorkingSet;
            try
            {
                // Reading processor time can throw for the process; the tag is then simply left
                // out.
                tags["cpu-time"] = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.ToString();
            }
            catch { }

            // user name from local registry
            try
            {
                var username = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\" + Renvilia.VisualStudio.Shell.Registry.LocalRegConfig + "\\Registration", "UserName", null) as string;
                if (!string.IsNullOrEmpty(username))
                {
                    tags["username"] = username;
                }
            }
            catch { }

            // information about solution and it's projects
            if (dte.Solution is Solution solution && solution.Projects is Projects projects)
            {
                // Each project is written as "Name;Kind", where Kind is the DTE project-type GUID
                // string.
                tags["projects"] = (from p in projects.OfType<Project>() select p.Name + ";" + p.Kind).ToList();

            }

            // installed Packages:
            if (shell.GetPackageEnum(out var pkgenum) == VSConstants.S_OK && pkgenum != null)
            {
                var packages = new List<string>();
                var package = new IVsPackage[1];
                uint fetched;
                // Fetches one package per call and stops on any result other than S_OK or when
                // nothing was fetched.
                while (pkgenum.Next(1, package, out fetched) == VSConstants.S_OK && fetched != 0)
                {
                    packages.Add(GetPackageString(package[0]));
                }

                tags["packages"] = packages;
            }
        }

        /// <summary>
        /// Gets package attributes string.
        /// </summary>
        static string GetPackageString(IVsPackage pkg)
        {
            if (pkg == null) { return null; }

            var instpackage = pkg as IVsInstalledProduct;

            var type = pkg.GetType().GUID;
            var result = type.ToString();
            // The result grows as "type GUID; package text; official name; product ID" followed by
            // four registry fields joined with ";" and no space.
            result += "; " + pkg.ToString();

            string val;
            if (instpackage != null)
            {
                try
                {
                    if (instpackage.OfficialName(out val) == VSConstants.S_OK && val != null)
                    {
                        result += "; " + val;
                    }
                }
                catch { }

                try
                {
                    if (instpackage.ProductID(out val) == VSConstants.S_OK && val != null)
                    {
                        result += "; " + val;
                    }
                }
                catch { }
            }

            // works for VS package only:
            try
            {
                // The "B" format writes the GUID in braces, which is the form used for the package
                // subkey name.
                var key = @"\Packages\" + type.ToString("B") + @"\";
                var defaultValue = Registry.GetConfigRegistryValue(key, null);
                var companyName = Registry.GetConfigRegistryValue(key, "CompanyName");
                var productName = Registry.GetConfigRegistryValue(key, "ProductName");
                var productVersion = Registry.GetConfigRegistryValue(key, "ProductVersion");
                // A missing value leaves that field empty, so four ";"-separated fields are
                // appended whenever the lookups do not throw.
                result += ";" + (defaultValue != null ? defaultValue.ToString() : null) + ";" + (companyName != null ? companyName.ToString() : null) + ";" + (productName != null ? productName.ToString() : null) + ";" + (productVersion != null ? productVersion.ToString() : null);
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Adds timing, counters, exceptions and form fields. The counter and exception collections
        /// are stored by reference, not copied, so their content is read when SerializeTags runs.
        /// </summary>
        void AddStatsTags(Dictionary<string, object> tags)
        {
            if (tags == null) throw new ArgumentNullException(nameof(tags));

            tags["time"] = DateTime.UtcNow.ToString("s");
            tags["run-time"] = (DateTime.UtcNow - _startTimeUtc).ToString();

            tags["counters"] = _counters;
            tags["exceptions"] = _exceptions;

            tags["subject"] = FeedbackSubject;
            tags["feedback"] = FeedbackText;
            // An empty form e-mail falls back to the IDE mail; if that is null too, SerializeTags
            // skips the tag.
            tags["mail"] = string.IsNullOrEmpty(FeedbackMail) ? ShellUtils.IdeMail : FeedbackMail;

            // crash time
            if (CrashException != null)
            {
                tags["crash-exception"] = CrashException;
                // Log messages are included only in crash reports.
                tags["messages"] = _messages;
            }

            // screenshot:
            if (ScreenshotBitmap != null)
            {
                using (var screenshot = new MemoryStream())
                {
                    // JPEG keeps the upload small; SerializeTags writes the byte array as base64
                    // element text.
                    ScreenshotBitmap.Save(screenshot, ImageFormat.Jpeg);
                    tags["screenshot"] = screenshot.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes one feedback root element. Scalar values (int, bool, string, enum, long) become
        /// attributes in a first pass, and all others become child elements in a second pass,
        /// because XmlWriter cannot add attributes once element content has started. Null values
        /// are skipped.
        /// </summary>
        static void SerializeTags(Dictionary<string, object> tags, Stream stream)
        {
            if (tags == null) throw new ArgumentNullException(nameof(tags));
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            var writer = new XmlTextWriter(stream, Encoding.UTF8);
            writer.Formatting = Formatting.None;
            writer.WriteStartDocument();
            writer.WriteStartElement("feedback");

            var complex = new List<KeyValuePair<string, object>>();
            foreach (var pair in tags)
            {
                if (pair.Value == null) continue;

                if (pair.Value is int || pair.Value is bool || pair.Value is string || pair.Value is Enum || pair.Value is long)
                {
                    // ATTR
                    writer.WriteAttributeString(pair.Key, pair.Value.ToString());
                }
                else
                {
                    //ELEM
                    complex.Add(pair);
                }
            }

            foreach (var pair in complex)
            {
                writer.WriteStartElement(pair.Key);

                if (pair.Value is byte[])
                {
                    var base64 = Convert.ToBase64String((byte[])pair.Value);
                    writer.WriteString(base64);
                }
                else if (pair.Value is IDictionary)
                {
                    foreach (DictionaryEntry o in (IDictionary)pair.Value)
                    {
                        // Each dictionary entry becomes an element named by its key. For example,
                        // a counter "exception-System-InvalidOperationException" with value 3
                        // becomes an element of that name holding "3".
                        writer.WriteElementString(o.Key.ToString(), o.Value.ToString());
                    }
                }
                else if (pair.Value is IList)
                {
                    foreach (var item in (IList)pair.Value)
                    {
                        // List items are named by their runtime type: strings become String
                        // elements, log entries LogMessage elements, and exceptions elements such
                        // as InvalidOperationException holding the full ToString text.
                        writer.WriteElementString(item.GetType().Name, item.ToString());
                    }
                }
                else if (pair.Value is Exception)
                {
                    // Exception.ToString gives the type, message, inner exceptions and stack
                    // trace.
                    writer.WriteString(pair.Value.ToString());
                }
                else
                {
                    writer.WriteString(pair.Value.ToString());
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();
            // Flush pushes the buffered XML into the stream but does not close it; disposing the
            // stream is left to the caller.
            writer.Flush();
        }

        /// <summary>
        /// Counts the exception by type name with dots turned into dashes, so System.IO.IOException
        /// counts under "exception-System-IO-IOException". The _counters lock is taken while
        /// _exceptions is held. A null argument only trims the list.
        /// </summary>
        public void ReportException(Exception ex)
        {
            lock (_exceptions)
            {
                if (ex != null)
                {
                    HitCounter("exception-" + ex.GetType().FullName.Replace('.', '-'));

                    _exceptions.Add(ex);
                }

                // Each call adds at most one entry, so removing one is enough: 101 entries go back
                // to 100, dropping the oldest.
                if (_exceptions.Count > MaxExceptionCount)
                {
                    _exceptions.RemoveAt(0);
                }
            }
        }

        public void ReportMessage(string source, string description)
        {
            lock (_messages)
            {
                // Times are stored in UTC. Once 1000 messages are held, each new one drops the
                // oldest.
                _messages.Add(new LogMessage() { TimeUtc = DateTime.UtcNow, Message = description, Source = source });
                if (_messages.Count > MaxMessagesCount) _messages.RemoveAt(0);
            }
        }

        public void HitCounter(string feature)
        {
            lock (_counters)
            {
                // A missing key leaves count at 0, so the first hit stores 1.
                _counters.TryGetValue(feature, out var count);
                _counters[feature] = count + 1;
            }
        }

        /// <summary>
        /// Send report to the Feedback application.
        /// </summary>
        public void Send()
        {
            // Each tag-gathering step is wrapped on its own, so a failure in one keeps the tags
            // already added. The HTTP part below is not wrapped, and its exceptions reach the
            // caller.
            var tags = new Dictionary<string, object>();

            try { AddEnvironmentTags(tags); }
            catch { }

            try { AddStatsTags(tags); }
            catch { }

            try
            {
                var licenseTags = new Dictionary<string, string>();
                Services.ILicensingService.AddFeedbackTags(licenseTags);
                foreach (var pair in licenseTags)
                {
                    // License tags are merged last and overwrite earlier tags with the same key.
                    tags[pair.Key] = pair.Value;
                }
            }
            catch { }

            HttpWebRequest req = System.Net.WebRequest.Create(ApiUrl) as HttpWebRequest;
            req.Method = "POST";
            // Timeout is in milliseconds: 60000 is 60 seconds.
            req.Timeout = 60000;

            // The body is gzip-compressed XML. Disposing the GZipStream writes the gzip trailer
            // and closes the request stream, and that must finish before GetResponse is called.
            using (var gzipStream = new GZipStream(req.GetRequestStream(), CompressionMode.Compress))
            {
                SerializeTags(tags, gzipStream);
            }

            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    if (response.ContentLength > 0)
                    {
                        var responseStr = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    }
                }
            }
        }


    }
}

namespace Renvilia.VisualStudio.Feedback
{
    /// <summary>
    /// MEF export that hands out the shared Telemetry singleton.
    /// </summary>
    [Export(typeof(ITelemetryTrackerProvider))]
    sealed class TelemetryProvider : ITelemetryTrackerProvider
    {
        public ITelemetryTracker GetTelemetry()
        {
            return Telemetry.Instance;
        }
    }

    /// <summary>
    /// Exported both as the feedback service and as the editor's error handler. Its one stats
    /// object lives as long as the instance, so counters and exceptions accumulate across dialogs.
    /// </summary>
    [Export(typeof(IExtensionErrorHandler))]
    [Export(typeof(IFeedbackService))]
    sealed class PhpFeedbackService : IFeedbackService, IExtensionErrorHandler
    {
        readonly PhpFeedbackStats _stats;

        public PhpFeedbackService()
        {
            this._stats = new PhpFeedbackStats();
        }

        IVsActivityLog _log;
        /// <summary>
        /// Looked up on first use and cached. A null result is not cached, so later calls look
        /// again.
        /// </summary>
        IVsActivityLog IVsActivityLog => _log ?? (_log = Services.GetService<IVsActivityLog, SVsActivityLog>());

        internal string IdeMail => ShellUtils.IdeMail;

        /// <summary>
        /// Occurs when user wish to send feedback.
        /// </summary>
        public void ShowFeedbackDialog()
        {
            // Clearing the crash exception makes the dialog list every subject and keeps
            // crash-only tags out of the report.
            _stats.CrashException = null;

            TrackEvent("ShowFeedbackDialog");

            this.ShowDialog();
        }

        /// <summary>
        /// Shows crash dialog.
        /// </summary>
        public void ShowCrashDialog(Exception ex)
        {
            Telemetry.Instance.TrackException(ex);
            // Setting this before ShowDialog limits the subject to "Crash report" and makes
            // AddStatsTags send the exception and the log messages. ShowFeedbackDialog clears it
            // again.
            this._stats.CrashException = ex;
            this.ShowDialog();
        }

        private Bitmap GetScreenshotBitmap()
        {
            try
            {
                // The virtual screen spans all monitors. X and Y are negative when a monitor lies
                // left of or above the primary one, so copying starts there and lands at 0,0 in
                // the bitmap. Any failure returns null.
                var screenshot = new Bitmap(SystemInformation.VirtualScreen.Width, SystemInformation.VirtualScreen.Height);
                using (var g = Graphics.FromImage(screenshot))
                {
                    g.CopyFromScreen(
                        SystemInformation.VirtualScreen.X,
                        SystemInformation.VirtualScreen.Y,
                        0,
                        0,
                        screenshot.Size);
                }
                return screenshot;
            }
            catch (Exception) { }
            return null;
        }

        private void ShowDialog()
        {
            // The capture happens before the dialog exists, so the dialog is not in the image;
            // each call replaces the previous bitmap.
            _stats.ScreenshotBitmap = GetScreenshotBitmap();

            using (var form = new FeedbackDialog(_stats))
            {
                // Shown modally over the main IDE window; the form is disposed as soon as it
                // closes.
                form.ShowDialog(MainWinWrapper.DTEWindow);
            }
        }

        /// <summary>
        /// Writes the string to activity log with additional informations.
        /// </summary>
        public void LogEntry(bool error, string source, string description)
        {
            // When the activity log is unavailable, the message is still kept in the stats buffer.
            var log = this.IVsActivityLog;
            if (log != null)
            {
                log.LogEntry((uint)(error ? __ACTIVITYLOG_ENTRYTYPE.ALE_ERROR : __ACTIVITYLOG_ENTRYTYPE.ALE_INFORMATION), source, description);
            }

            _stats.ReportMessage(source, description);
        }

        /// <summary>
        /// Reports exception.
        /// </summary>
        public void LogException(string source, Exception ex)
        {
            // Stored locally for the next report and also sent to telemetry.
            _stats.ReportException(ex);

            Telemetry.Instance.TrackException(ex);
        }

        void IExtensionErrorHandler.HandleError(object sender, Exception exception)
        {
            // NOTE: this method is called by VS editor services
            // exception which was handled may not be applicable

            if (PhpFeedbackStats.IsRenviliaException(exception))
            {
                // Only exceptions IsRenviliaException matches are recorded; others from editor
                // services are ignored.
                _stats.ReportException(exception);
                TrackHelpers.TrackException(exception);
            }
        }

        /// <summary>
        /// Track custom event.
        /// </summary>
        public void TrackEvent(string feature)
        {
            // The local counter and the telemetry event use the same name, for example
            // "ShowFeedbackDialog".
            _stats.HitCounter(feature);

            Telemetry.Instance.TrackEvent(feature);
        }
    }
}
