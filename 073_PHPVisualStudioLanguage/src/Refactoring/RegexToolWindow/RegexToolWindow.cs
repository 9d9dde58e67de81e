/*
 * Hosts a RegexToolControl as a tool window's content and forwards Bind to it. On close it binds
 * null, so the control disposes its mapping and stops following the source buffer.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.Refactoring.RegexToolWindow
{
    /// <summary>
    /// Regex helper tool window.
    /// </summary>
    [Guid("AE7148D2-10AF-417F-9F5D-FCE1A35FF0CD")]
    internal class RegexToolWindow : ToolWindowPane
    {
        RegexToolControl Control { get; }

        public void Bind(ITrackingSpan regexspan)
        {
            this.Control.Bind(regexspan);
        }

        public RegexToolWindow()
            : base(null)
		{
            this.Caption = Resources.Resources.RegexToolWindowCaption;
            this.Content = Control = new RegexToolControl();
        }

        protected override void OnClose()
        {
            Control?.Bind(null);

            base.OnClose();
        }
	}
}
