/*
 * Shows a license activation dialog for a package over the host IDE main window. It runs either as
 * one modeless instance kept in a static field (Open) or as a modal dialog (ShowPackageLicense),
 * which first closes any modeless one. Initialize refreshes the title, labels, buttons and trial
 * text from the package's license object; it runs when the box opens and again after every trial
 * or activation attempt. Trial and activation work runs on thread-pool threads, and every UI
 * change goes through the private BeginInvoke helper. When an attempt ends in
 * InvalidOperationException, the box opens OfflineApiRequest with a request string so the user can
 * finish the step by hand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Shell.Services;

namespace Renvilia.LicensePackage.Dialogs
{
  internal class ActivationBox : Form
  {
    /// <summary>
    /// A singleton form instance.
    /// </summary>
    static ActivationBox _instance;

    /// <summary>
    /// The commercial package to be activated.
    /// </summary>
    PackageLicenseInfo _packageLicenseInfo;

    /// <summary>
    /// Grey text shown in the empty key box; txtLicenseKey_TextChanged treats it as no key, so
    /// Activate stays disabled while it is shown.
    /// </summary>
    const string LicenseKeyPlaceholder = "License Key";

    /// <summary>
    /// Opens the singleton instance of the box or reinitializes it if already open.
    /// </summary>
    internal static void Open(PackageLicenseInfo packageLicenseInfo, string closeButtonText, string closeForeverText, bool skipTrial = false)
    {
      // The first call creates the form and shows it modelessly, owned by the IDE window; later
      // calls reuse the same form and only re-initialize it.
      if (_instance == null)
      {
        _instance = new ActivationBox();

        _instance.Show(MainWinWrapper.DTEWindow);
      }

      _instance.Initialize(packageLicenseInfo, closeButtonText);
      // With skipTrial the close button gets the dropdown that holds "close forever" and plain
      // close; otherwise it acts as a plain button.
      _instance.btnClose.SplitMenuStrip = skipTrial ? _instance.contextMenuClose : null;
    }

    internal static DialogResult ShowPackageLicense(PackageLicenseInfo packageLicenseInfo, string closeButtonText, string closeForeverText)
    {
      // A modeless box that is already open is closed through its own close handler before the
      // static field is taken over by the modal instance.
      if (_instance != null)
      {
        _instance.btnClose_Click(_instance.btnClose, EventArgs.Empty);
        _instance = null;
      }

      // Assigning the field in the using statement lets FormClosed clear it, and the form is
      // disposed once ShowDialog returns.
      using (_instance = new ActivationBox())
      {
        _instance.Initialize(
          packageLicenseInfo,
          closeButtonText
          );
        _instance.btnClose.SplitMenuStrip = null;
        // In modal mode the split dropdown is removed, so the optional closeForeverText becomes
        // the close button's caption.
        if (closeForeverText != null)
        {
                    _instance.btnClose.Text = closeForeverText;
        }

                // Blocks until the form closes; btnClose_Click sets OK when the license is valid
                // and Cancel otherwise.
                return _instance.ShowDialog(MainWinWrapper.DTEWindow);
            }
    }

    /// <summary>
    /// .ctor.
    /// </summary>
    ActivationBox()
    {
      InitializeComponent();
      FormUtils.InitializeFonts(this);
    }

    void UpdateTrialInfo(bool show)
    {
      lblTrial.Visible = btnBeginTrial.Visible = lineTrial.Visible = show;
    }

    /// <summary>
    /// Besides returning the label text, this sets btnBeginTrial.Enabled, and only TrialNotQueried
    /// leaves it enabled. Example: Valid with TrialDaysLeft 1 gives "Expires in 1 day.", while 5
    /// gives "5 days.".
    /// </summary>
    string GetTrialText(PackageLicense license)
    {
      switch (license.State)
      {
        case LicenseState.Valid:
          btnBeginTrial.Enabled = false;  // disable when trial is running
          return string.Format("Trial active. Expires in {0} day{1}.", license.TrialDaysLeft, license.TrialDaysLeft == 1 ? "" : "s");
        case LicenseState.TrialNotQueried:
          btnBeginTrial.Enabled = true;  // enable when running trial is available
          return "Try 30 day free feature evaluation.";
        case LicenseState.TrialExpired:
          btnBeginTrial.Enabled = false; // disable when expired
          return "Your trial has expired.";
        default:
          btnBeginTrial.Enabled = false; // disable when invalid/unknown
          // Any other state shows its numeric enum value.
          return "Trial code: " + (int)(license.State);
      }
    }

    /// <summary>
    /// The trial row (label, button and separator) is shown only while the package is not licensed.
    /// </summary>
    void UpdateTrialLicense(PackageLicense license)
    {
      if (!license.IsLicensed())
      {
        UpdateTrialInfo(true);
        lblTrial.Text = GetTrialText(license);
      }
      else
      {
        UpdateTrialInfo(false);
      }
    }

    /// <summary>
    /// Subscription notices replace "activated": a date already past gives "has expired", and one
    /// less than 7 days ahead gives "will expire". Example: 3 days ahead gives the warning, 10 days
    /// ahead keeps "License has been activated.".
    /// </summary>
    void UpdateLicense(PackageLicense license)
    {
      if (license.IsLicensed())
      {
        lblPurchase.Text = "License has been activated.";

        var subscriptionUntil = license.SubscriptionUntilDateUtc;
        // A null subscription date means no end date, so no notice is shown.
        if (subscriptionUntil != null)
        {
          if (subscriptionUntil < DateTime.UtcNow)
          {
                        lblPurchase.Text = "Subscription has expired on " + subscriptionUntil.Value.ToString("d") + ".";
          }
          else if (subscriptionUntil < DateTime.UtcNow.AddDays(7))
          {
                        lblPurchase.Text = "Subscription will expire on " + subscriptionUntil.Value.ToString("d") + ".";
          }
        }
      }
      else
      {
        lblPurchase.Text = "Enter your license key.";
      }

      // A stored key is masked and filled in; a pending registration overrides whatever purchase
      // text was chosen above.
      if (license.NormalizedLicenseKey != null)
      {
        txtLicenseKey.UseSystemPasswordChar = true;
        txtLicenseKey.Text = license.NormalizedLicenseKey;

        if (license.RegistrationPending)
        {
          lblPurchase.Text = Resources.PaymentInProgress;
        }
        if (license.IsLicensed())
        {
          btnPurchase.Text = Resources.RepurchaseWithHyperlink;

          btnActivate.Text = Resources.ReactivateWithHyperlink;
        }
      }

      // Re-enables the controls that btnActivate_Click disabled, then re-runs the text handler so
      // Activate's state is recomputed even when the text did not change.
      txtLicenseKey.Enabled = btnClose.Enabled = true;
      txtLicenseKey_TextChanged(txtLicenseKey, EventArgs.Empty);
    }

    void Initialize(PackageLicenseInfo info, string closeButtonText)
    {
      // Uses the info reached through the argument's own PackageLicense, not the argument object
      // itself.
      info = info.PackageLicense.PackageLicenseInfo;

      _packageLicenseInfo = info;

      // Icon, title and purchase button are shown only when there is package info.
      imgIcon.Visible = lblTitle.Visible = btnPurchase.Visible =
        info != null;

      if (info != null)
      {
        imgIcon.Image = info.Icon.ToBitmap();
        lblTitle.Text = Text = info.Solution;
      }

      UpdateTrialLicense(info.PackageLicense);
      UpdateLicense(info.PackageLicense);

      // Brings the form to the front and focuses the key box, which matters when Open
      // re-initializes a box that is already open.
      Activate();
      txtLicenseKey.Focus();

      _packageLicenseInfo_OpenDateUtc = DateTime.UtcNow;
    }

    private Dictionary<string, double> GetMetricsDialogOpened()
    {
        return null;
    }

    private void ActivationBox_FormClosed(object sender, FormClosedEventArgs e)
    {
      // Clearing the static field makes the next Open build a fresh form.
      _instance = null;
    }

    void txtLicenseKey_TextChanged(object sender, EventArgs e)
    {
      btnActivate.Enabled = !string.IsNullOrEmpty(txtLicenseKey.Text) && txtLicenseKey.Text != LicenseKeyPlaceholder;
    }

    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    private void btnPurchase_Click(object sender, EventArgs e)
    {
      // Tries the system handler for the purchase URL, then launches a browser executable with it,
      // and only then reports failure; the telemetry event is sent in every case.
      string registrationUrl = _packageLicenseInfo.PackageLicense.PurchaseUrl;

      try
      {
        Process.Start(registrationUrl);
      }
      catch
      {
        try
        {
          Process.Start("iexplore.exe", registrationUrl);
        }
        catch (Exception ex)
        {
          GuardedOperations.Singleton.HandleException(this, ex);
                    MessageBox.Show(this, Resources.FailedOpenBrowser, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
      }

      Services.Telemetry.TrackEvent("ActivationBox.Purchase");
    }

    /// <summary>
    /// Runs the action on the UI thread with Invoke, so the worker thread waits until it finishes;
    /// an exception, for example after the form has closed, is swallowed so the worker can go on.
    /// </summary>
    private void BeginInvoke(Action action)
    {
      try
      {
        this.Invoke(action);
      }
      catch
      {
        // invoke might fail if this form has already been closed;
        // ignore as there is no recovery way and we don't want to crash
      }
    }

    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    private void btnBeginTrial_Click(object sender, EventArgs e)
    {
      // The trial runs off the UI thread; the wait cursor, disabled trial button and marquee bar
      // last until the finally block.
      ThreadPool.QueueUserWorkItem(trial =>
      {
        // Preparing UI
        this.BeginInvoke(delegate
        {
          this.UseWaitCursor = true;
          btnBeginTrial.Enabled = false;
          progressBar.Visible = true;
        });

        try
        {
          // Activating trial
          if (!_packageLicenseInfo.PackageLicense.TryBeginTrial())
          {
            // A false result is turned into InvalidOperationException so it shares the
            // offline-request path below.
            throw new InvalidOperationException();
          }

          LicensingService.Instance.OnPackageActivated();

          // Preparing UI
          this.BeginInvoke(delegate
          {
            // GetTrialText now reads the updated license state.
            MessageBox.Show(this,
              string.Format("Success!\n\n{0}", GetTrialText(_packageLicenseInfo.PackageLicense)),
              Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
          });
        }
        catch (InvalidOperationException)
        {
          // Preparing UI
          this.BeginInvoke(delegate
          {
            // Shows the trial request string so the user can send it manually.
            OfflineApiRequest.Open(this, _packageLicenseInfo.PackageLicense.GetBeginTrialRequestString());
          });
        }
        catch (Exception ex)
        {
          TrackHelpers.TrackException(ex);
          // Preparing UI
          this.BeginInvoke(delegate
          {
            MessageBox.Show(this, Resources.FailedBeginTrial + '\n' + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          });
        }
        finally
        {
          // Re-initializing reapplies the label texts and the trial button state from the license
          // before the busy indicators are cleared.
          this.BeginInvoke(delegate
          {
            this.Initialize(_packageLicenseInfo, "");

            this.UseWaitCursor = false;
            progressBar.Visible = false;
          });
        }
      }
      );
    }

    private void btnClose_Click(object sender, EventArgs e)
    {
      try
      {
        // Exceptions raised while setting the result or closing are ignored.
        DialogResult = _packageLicenseInfo.PackageLicense.IsValid() ? DialogResult.OK : DialogResult.Cancel;  // Cancel ~ trial selected
        Close();
      }
      catch { }
    }

    void btnCloseForeever_Click(object sender, EventArgs e)
    {
      // Turns off trial reminders before closing the box; the telemetry event follows the close.
      _packageLicenseInfo.RemindTrial = false;

      btnClose_Click(sender, e);

      Services.Telemetry.TrackEvent("ActivationBox.CloseForever", null, GetMetricsDialogOpened());
    }

    private void btnActivate_Click(object sender, EventArgs e)
    {
      ThreadPool.QueueUserWorkItem(delegate
      {
        // Preparing UI
        this.BeginInvoke(delegate
        {
          this.UseWaitCursor = true;

          // Key box, Activate and Close stay disabled while verification runs; UpdateLicense
          // re-enables them.
          btnActivate.Enabled = btnClose.Enabled = txtLicenseKey.Enabled = false;
          progressBar.Visible = true;
        });

        try
        {
          // Validating license
          if (_packageLicenseInfo.PackageLicense.TryVerifyOnlineActivation())
          {
#pragma warning disable VSTHRD110
            // On success the licensing service is notified, a message with the license's
            // InformativeMessage is shown, and the box closes through btnClose_Click.
            LicensingService.Instance.OnPackageActivated();
#pragma warning restore VSTHRD110

            // Preparing UI
            this.BeginInvoke(delegate
            {
              MessageBox.Show(this, Resources.ActivationSuccess + '\n' + _packageLicenseInfo.PackageLicense.InformativeMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

              btnClose_Click(btnClose, EventArgs.Empty);    // Close on valid activation
            });
          }
          else
          {
            // Preparing UI
            this.BeginInvoke(delegate
            {
              // A false result without an exception gets the generic invalid-license warning.
              MessageBox.Show(this, Resources.ActivationFailed + '\n' + Resources.InvalidLicenseSetting, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            });
          }
        }
        catch (PackageLicense.LicensingException ex)
        {
          // Catch order matters: licensing errors show their message, activation errors open
          // ActivationError, InvalidOperationException goes offline, and any other exception gets
          // a generic warning.
          TrackHelpers.TrackException(ex);
          // Preparing UI
          this.BeginInvoke(delegate
          {
            MessageBox.Show(this,
              ex.Message,
              Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          });
        }
        catch (PackageLicense.ActivationException ex)
        {
          TrackHelpers.TrackException(ex);
          // Preparing UI
          this.BeginInvoke(delegate
          {
            using (var dlg_activation = new ActivationError(ex))
              dlg_activation.ShowDialog(this);
          });
        }
        catch (InvalidOperationException)
        {
          // Preparing UI
          this.BeginInvoke(delegate
          {
            // The key is read inside the delegate, on the UI thread, to build the offline
            // activation request.
            OfflineApiRequest.Open(this, _packageLicenseInfo.PackageLicense.GetOnlineActivationRequestString(txtLicenseKey.Text));
          });
        }
        catch (Exception ex)
        {
          TrackHelpers.TrackException(ex);
          // Preparing UI
          this.BeginInvoke(delegate
          {
            MessageBox.Show(this, Resources.ActivationFailed + '\n' + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          });
        }
        finally
        {
          // A successful activation may already have closed the form, so it is re-initialized only
          // while its handle still exists.
          if (!this.IsDisposed && this.IsHandleCreated)
          {
            this.BeginInvoke(delegate
            {
              this.Initialize(_packageLicenseInfo, "");

              this.UseWaitCursor = false;
              progressBar.Visible = false;
            });
          }
        }
      }
      );

      // Sent as soon as the click is handled, before the worker finishes.
      Services.Telemetry.TrackEvent("ActivationBox.Activate");
    }

    private void txtLicenseKey_Leave(object sender, EventArgs e)
    {
      // An empty box gets the grey placeholder back, with masking turned off so the placeholder
      // can be read.
      if (string.IsNullOrEmpty(txtLicenseKey.Text))
      {
        txtLicenseKey.Text = LicenseKeyPlaceholder;
        txtLicenseKey.ForeColor = System.Drawing.Color.DarkGray;
        txtLicenseKey.UseSystemPasswordChar = false;
      }
    }

    private void txtLicenseKey_Enter(object sender, EventArgs e)
    {
      // Only the placeholder is cleared; a real key stays, and the normal text color is restored.
      if (txtLicenseKey.Text == LicenseKeyPlaceholder)
        txtLicenseKey.Text = string.Empty;
      txtLicenseKey.ForeColor = System.Drawing.SystemColors.WindowText;
    }

    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    private void linkHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      Services.Telemetry.TrackEvent("ActivationBox.LinkHelp");

      try
      {
        Process.Start(ActivationHelp);
      }
      catch
      {
        GuardedOperations.Call(this, delegate { Process.Start("iexplore.exe", ActivationHelp); });
      }
    }

    const string ActivationHelp = "http://docs.vendor.example/installation/activation";

    DateTime _packageLicenseInfo_OpenDateUtc;

    private void txtLicenseKey_KeyPress(object sender, KeyPressEventArgs e)
    {
      // Pressing Return in the key box starts activation, but only while Activate is enabled.
      if (e.KeyChar == '\r' && btnActivate.Enabled)
        this.btnActivate_Click(this, EventArgs.Empty);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    IContainer components;
    PictureBox imgIcon;
    Label lblTitle;
    Button btnPurchase;
    TextBox txtLicenseKey;
    Button btnActivate;
    Button btnBeginTrial;
    TopBarPanel panelTopBar;
    SplitButton btnClose;
    ContextMenuStrip contextMenuClose;
    ToolStripMenuItem btnJustClose;
    ToolStripSeparator toolStripSeparator1;
    ToolStripMenuItem btnCloseForeever;
    LinkLabel linkHelp;
    Panel line1;
    Panel lineTrial;
    Label lblTrial;
    Label lblPurchase;
    ProgressBar progressBar;

    /// <summary>
    /// Builds and lays out the controls from resources and wires the handlers. The close button is
    /// also the form's CancelButton, and both it and the "just close" menu item run btnClose_Click.
    /// </summary>
    void InitializeComponent()
    {
      components = new Container();
      var resources = new ComponentResourceManager(typeof(ActivationBox));
      btnPurchase = new Button();
      txtLicenseKey = new TextBox();
      btnActivate = new Button();
      btnBeginTrial = new Button();
      contextMenuClose = new ContextMenuStrip(components);
      btnCloseForeever = new ToolStripMenuItem();
      toolStripSeparator1 = new ToolStripSeparator();
      btnJustClose = new ToolStripMenuItem();
      linkHelp = new LinkLabel();
      line1 = new Panel();
      lineTrial = new Panel();
      lblTrial = new Label();
      lblPurchase = new Label();
      btnClose = new SplitButton();
      panelTopBar = new TopBarPanel();
      imgIcon = new PictureBox();
      lblTitle = new Label();
      progressBar = new ProgressBar();
      contextMenuClose.SuspendLayout();
      panelTopBar.SuspendLayout();
      ((ISupportInitialize)imgIcon).BeginInit();
      SuspendLayout();

      // btnPurchase
      resources.ApplyResources(btnPurchase, "btnPurchase");
      btnPurchase.Name = "btnPurchase";
      btnPurchase.UseVisualStyleBackColor = true;
      btnPurchase.Click += btnPurchase_Click;

      // txtLicenseKey
      resources.ApplyResources(txtLicenseKey, "txtLicenseKey");
      txtLicenseKey.Name = "txtLicenseKey";
      txtLicenseKey.TextChanged += txtLicenseKey_TextChanged;
      txtLicenseKey.Enter += txtLicenseKey_Enter;
      txtLicenseKey.KeyPress += txtLicenseKey_KeyPress;
      txtLicenseKey.Leave += txtLicenseKey_Leave;

      // btnActivate
      resources.ApplyResources(btnActivate, "btnActivate");
      btnActivate.Name = "btnActivate";
      btnActivate.UseVisualStyleBackColor = true;
      btnActivate.Click += btnActivate_Click;

      // btnBeginTrial
      resources.ApplyResources(btnBeginTrial, "btnBeginTrial");
      btnBeginTrial.Name = "btnBeginTrial";
      btnBeginTrial.UseVisualStyleBackColor = true;
      btnBeginTrial.Click += btnBeginTrial_Click;

      // contextMenuClose
      contextMenuClose.ImageScalingSize = new Size(20, 20);
      contextMenuClose.Items.AddRange(new ToolStripItem[] { btnCloseForeever, toolStripSeparator1, btnJustClose });
      contextMenuClose.Name = "contextMenuClose";
      resources.ApplyResources(contextMenuClose, "contextMenuClose");

      // btnCloseForeever
      btnCloseForeever.Name = "btnCloseForeever";
      resources.ApplyResources(btnCloseForeever, "btnCloseForeever");
      btnCloseForeever.Click += btnCloseForeever_Click;

      // toolStripSeparator1
      toolStripSeparator1.Name = "toolStripSeparator1";
      resources.ApplyResources(toolStripSeparator1, "toolStripSeparator1");

      // btnJustClose
      btnJustClose.Name = "btnJustClose";
      resources.ApplyResources(btnJustClose, "btnJustClose");
      btnJustClose.Click += btnClose_Click;

      // linkHelp
      resources.ApplyResources(linkHelp, "linkHelp");
      linkHelp.Name = "linkHelp";
      linkHelp.TabStop = true;
      linkHelp.LinkClicked += linkHelp_LinkClicked;

      // line1
      resources.ApplyResources(line1, "line1");
      line1.BackColor = SystemColors.ControlDark;
      line1.Name = "line1";

      // lineTrial
      resources.ApplyResources(lineTrial, "lineTrial");
      lineTrial.BackColor = SystemColors.ControlDark;
      lineTrial.Name = "lineTrial";

      // lblTrial
      resources.ApplyResources(lblTrial, "lblTrial");
      lblTrial.Name = "lblTrial";

      // lblPurchase
      resources.ApplyResources(lblPurchase, "lblPurchase");
      lblPurchase.Name = "lblPurchase";

      // btnClose
      resources.ApplyResources(btnClose, "btnClose");
      btnClose.ContextMenuStrip = contextMenuClose;
      btnClose.DialogResult = DialogResult.Cancel;
      btnClose.Name = "btnClose";
      btnClose.SplitMenuStrip = contextMenuClose;
      btnClose.UseVisualStyleBackColor = true;
      btnClose.Click += btnClose_Click;

      // panelTopBar
      resources.ApplyResources(panelTopBar, "panelTopBar");
      panelTopBar.BackgroundImage = Resources.TopBarBackground;
      panelTopBar.Controls.Add(imgIcon);
      panelTopBar.Controls.Add(lblTitle);
      panelTopBar.Name = "panelTopBar";

      // imgIcon
      imgIcon.BackColor = Color.Transparent;
      resources.ApplyResources(imgIcon, "imgIcon");
      imgIcon.Name = "imgIcon";
      imgIcon.TabStop = false;

      // lblTitle
      resources.ApplyResources(lblTitle, "lblTitle");
      lblTitle.BackColor = Color.Transparent;
      lblTitle.Name = "lblTitle";

      // progressBar
      resources.ApplyResources(progressBar, "progressBar");
      progressBar.MarqueeAnimationSpeed = 15;
      progressBar.Name = "progressBar";
      progressBar.Style = ProgressBarStyle.Marquee;

      // ActivationBox
      AcceptButton = btnActivate;
      resources.ApplyResources(this, "$this");
      AutoScaleMode = AutoScaleMode.Font;
      CancelButton = btnClose;
      Controls.Add(progressBar);
      Controls.Add(lblPurchase);
      Controls.Add(lblTrial);
      Controls.Add(lineTrial);
      Controls.Add(line1);
      Controls.Add(linkHelp);
      Controls.Add(btnActivate);
      Controls.Add(btnClose);
      Controls.Add(txtLicenseKey);
      Controls.Add(btnBeginTrial);
      Controls.Add(btnPurchase);
      Controls.Add(panelTopBar);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      Name = "ActivationBox";
      ShowIcon = false;
      FormClosed += ActivationBox_FormClosed;
      contextMenuClose.ResumeLayout(false);
      panelTopBar.ResumeLayout(false);
      ((ISupportInitialize)imgIcon).EndInit();
      ResumeLayout(false);
      PerformLayout();
    }
  }
}
