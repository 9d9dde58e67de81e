/*
 * Shows a modal dialog with a licensing request string in a read-only box, so the user can open it
 * as a URL or copy it to the clipboard. Open checks the argument and disposes the form when
 * ShowDialog returns.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Renvilia.VisualStudio.Shell;

namespace Renvilia.LicensePackage.Dialogs
{
  internal sealed class OfflineApiRequest : Form
  {
    private OfflineApiRequest(string requestString)
    {
      this.InitializeComponent();
      FormUtils.InitializeFonts(this);

      textAttachment.Text = requestString;
    }

    /// <summary>
    /// Displays the form.
    /// </summary>
    /// <param name="parent">Optional. Parent form.</param>
    /// <param name="requestString">Request string for API.</param>
    internal static void Open(IWin32Window parent, string requestString)
    {
      // A null string is rejected before any form is created.
      if (requestString == null) throw new ArgumentNullException("requestString");

      using (var form = new OfflineApiRequest(requestString))
        form.ShowDialog(parent);
    }

    private void linkOpen_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      // The box's text is used as the URL: first the system handler is tried, then a browser
      // executable, with GuardedOperations handling any final failure.
      string requestUrl = this.textAttachment.Text;

      try
      {
        System.Diagnostics.Process.Start(requestUrl);
      }
      catch
      {
        GuardedOperations.Call(this, () => System.Diagnostics.Process.Start("iexplore.exe", requestUrl));
      }
    }

    void btnCopy_Click(object sender, EventArgs e)
    {
      // Selecting and focusing the text shows the user what was copied.
      this.textAttachment.SelectAll();
      this.textAttachment.Focus();
      System.Windows.Forms.Clipboard.SetText(this.textAttachment.Text);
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
    Label lblErrorText;
    Label lblDescription;
    TextBox textAttachment;
    Button btnClose;
    LinkLabel linkOpen;
    Button btnCopy;

    void InitializeComponent()
    {
      var resources = new ComponentResourceManager(typeof(OfflineApiRequest));
      lblErrorText = new Label();
      lblDescription = new Label();
      textAttachment = new TextBox();
      btnClose = new Button();
      linkOpen = new LinkLabel();
      btnCopy = new Button();
      SuspendLayout();

      // lblErrorText
      resources.ApplyResources(lblErrorText, "lblErrorText");
      lblErrorText.Name = "lblErrorText";

      // lblDescription
      resources.ApplyResources(lblDescription, "lblDescription");
      lblDescription.Name = "lblDescription";

      // textAttachment
      resources.ApplyResources(textAttachment, "textAttachment");
      textAttachment.BackColor = SystemColors.Control;
      textAttachment.Name = "textAttachment";
      textAttachment.ReadOnly = true;

      // btnClose
      resources.ApplyResources(btnClose, "btnClose");
      btnClose.DialogResult = DialogResult.Cancel;
      btnClose.Name = "btnClose";
      btnClose.UseVisualStyleBackColor = true;

      // linkOpen
      resources.ApplyResources(linkOpen, "linkOpen");
      linkOpen.Name = "linkOpen";
      linkOpen.TabStop = true;
      linkOpen.LinkClicked += linkOpen_LinkClicked;

      // btnCopy
      resources.ApplyResources(btnCopy, "btnCopy");
      btnCopy.Name = "btnCopy";
      btnCopy.UseVisualStyleBackColor = true;
      btnCopy.Click += btnCopy_Click;

      // OfflineApiRequest
      AcceptButton = btnClose;
      resources.ApplyResources(this, "$this");
      AutoScaleMode = AutoScaleMode.Font;
      CancelButton = btnClose;
      Controls.Add(btnCopy);
      Controls.Add(linkOpen);
      Controls.Add(btnClose);
      Controls.Add(textAttachment);
      Controls.Add(lblDescription);
      Controls.Add(lblErrorText);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      Name = "OfflineApiRequest";
      ShowIcon = false;
      ResumeLayout(false);
      PerformLayout();
    }
  }
}
