using System;
using Microsoft.VisualStudio.Shell;

namespace PHP.Project.OptionPages.PHPToolsOptions
{
    /// <summary>
    /// The PHP interpreters option page; applying it tells the listeners that the interpreters changed.
    /// </summary>
    internal class InterpreterPage : DialogPage
    {
        public event Action InterpretersChanged;

        protected override void OnApply(PageApplyEventArgs e)
        {
            base.OnApply(e);
            InterpretersChanged?.Invoke();
        }
    }
}
