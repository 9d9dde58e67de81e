/*
 * Shows a warning info bar with one hyperlink in a tool window pane and runs a caller-supplied
 * callback when that link is clicked. Initialize must run first to create the shared Instance.
 * ShowInfoBar then builds the model, creates the element through the info bar factory, subscribes
 * this object to its events and attaches it to the pane. The element field records whether a bar
 * is attached: OnClosed unsubscribes and clears it, and Close closes the bar from code.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;

namespace PHP.Project
{
    internal class ActionInfoBar : IVsInfoBarUIEvents
    {
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Subscription token from Advise, which OnClosed needs to unsubscribe.
        /// </summary>
        private uint _cookie;
        /// <summary>
        /// Non-null only while a bar is attached to the pane; IsDisplayed reads it.
        /// </summary>
        private IVsInfoBarUIElement _element;
        /// <summary>
        /// Callback from the latest ShowInfoBar call; each call replaces it.
        /// </summary>
        private Action _action;

        private ActionInfoBar(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public static ActionInfoBar Instance { get; private set; }

        public static void Initialize(IServiceProvider serviceProvider)
        {
            Instance = new ActionInfoBar(serviceProvider);
        }

        #region IVsInfoBarUIEvents

        public void OnClosed(IVsInfoBarUIElement infoBarUIElement)
        {
            infoBarUIElement.Unadvise(_cookie);
            _element = null;
        }

        public void OnActionItemClicked(IVsInfoBarUIElement infoBarUIElement, IVsInfoBarActionItem actionItem)
        {
            // "yes" is the context set on the hyperlink in ShowInfoBar, so only that link runs the
            // stored action.
            if ((string)actionItem.ActionContext == "yes")
            {
                _action();
            }
        }

        #endregion IVsInfoBarUIEvents

        private static ToolWindowPane GetSolutionExplorerPane()
        {
            var shell = ServiceProvider.GlobalProvider.GetService(typeof(SVsUIShell)) as IVsUIShell;
            var uiKind = new Guid("{3AE79031-E1BC-11D0-8F78-00A0C9110057}");
            // FTW_fForceCreate creates the window if it is not open yet. Both the lookup and the
            // DocView property must succeed, otherwise the method returns null.
            if (ErrorHandler.Succeeded(shell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fForceCreate, ref uiKind, out var frame)) &&
                ErrorHandler.Succeeded(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var view)))
            {
                return view as ToolWindowPane;
            }

            return null;
        }

        public void ShowInfoBar(string message, string actionName, Action action)
        {
            _action = action;

            InfoBarTextSpan spanText = new InfoBarTextSpan(message);
            InfoBarHyperlink action1 = new InfoBarHyperlink(actionName, "yes");

            InfoBarModel infoBarModel = new InfoBarModel(
                new InfoBarTextSpan[] { spanText },
                new InfoBarActionItem[] { action1 },
                KnownMonikers.StatusWarning, isCloseButtonVisible: true);

            var infoBarFactory = (IVsInfoBarUIFactory)_serviceProvider.GetService(typeof(SVsInfoBarUIFactory));
            var element = infoBarFactory.CreateInfoBar(infoBarModel);
            element.Advise(this, out _cookie);
            // If no pane is found, the bar is not attached and IsDisplayed does not change.
            var pane = GetSolutionExplorerPane();
            if (pane != null)
            {
                pane.AddInfoBar(element);
                _element = element;
            }
        }

        public bool IsDisplayed => _element != null;

        /// <summary>
        /// Close the infobar;
        /// </summary>
        public void Close()
        {
            if (_element != null)
            {
                _element.Close();
                // Clearing the field here makes IsDisplayed false as soon as Close returns.
                _element = null;
            }
        }
    }
}
