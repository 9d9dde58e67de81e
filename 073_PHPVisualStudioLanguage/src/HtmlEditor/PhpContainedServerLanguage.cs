/*
 * Serves as the PHP contained language inside the HTML editor's code window. The host calls
 * GetTextViewFilter with an IntelliSense host, and that call finds the matching primary or
 * secondary view and stores it as the ITextView shared with the handlers. On the first call it
 * also wires paste handling and an outlining listener, and creates one trigger watcher on the
 * document buffer for "<?", "?>" and "<?php" whose changes re-run PhpLanguageBlockManager.Update.
 * Each call then refreshes the language blocks and returns the view's PhpTextViewFilter, chained
 * to the next command target. Outlining work is deferred: a change of the enabled flag schedules a
 * single idle callback that applies the saved option.
 */
using System;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using PHP.VisualStudio.Language.Editor.Commands;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Language.ContainedLanguage;
using PHP.VisualStudio.Language.Editor.TextView;
using PHP.VisualStudio.Language.Editor;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using OleInterop = Microsoft.VisualStudio.OLE.Interop;

namespace PHP.VisualStudio.Language.HtmlEditor
{
    internal sealed partial class PhpContainedServerLanguage : IVsContainedLanguage
    {
        private readonly IVsCodeWindow _codeWindow;
        private readonly IVsTextBufferCoordinator _bufferCoordinator;
        private IVsContainedLanguageHost _pHost;
        /// <summary>
        /// Guards the one-time paste and outlining subscriptions, because GetTextViewFilter may be
        /// called more than once.
        /// </summary>
        bool _eventsAdded = false;
        /// <summary>
        /// Created once, on the first GetTextViewFilter call, and never replaced afterwards.
        /// </summary>
        TriggerChangedEvent _triggerchange = null;
        /// <summary>
        /// Holds the view from the most recent GetTextViewFilter call; UpdateHtmlOutlining reads it
        /// later, on idle.
        /// </summary>
        ITextView _view = null;

        public PhpContainedServerLanguage(IVsCodeWindow codeWindow, IVsTextBufferCoordinator bufferCoordinator)
        {
            ExceptionUtils.ThrowIfNull(codeWindow);
            ExceptionUtils.ThrowIfNull(bufferCoordinator);
            _codeWindow = codeWindow;
            _bufferCoordinator = bufferCoordinator;
        }
        #region IVsContainedLanguage Members

        int IVsContainedLanguage.GetColorizer(out IVsColorizer ppColorizer)
        {
            ppColorizer = null;
            return VSConstants.E_NOTIMPL;
        }

        int IVsContainedLanguage.GetLanguageServiceID(out Guid pguidLangService)
        {
            // A fixed GUID is reported as this language's service ID.
            pguidLangService = new Guid("16b0638d-251a-4705-98d2-5251112c4139");
            return VSConstants.S_OK;
        }

        int IVsContainedLanguage.GetTextViewFilter(IVsIntellisenseHost pISenseHost, OleInterop.IOleCommandTarget pNextCmdTarget, out IVsTextViewFilter pTextViewFilter)
        {
            var view = GetTextViewForIntellisenseHost(pISenseHost);
            if (view is null) throw new ArgumentException("Cannot obtain IVsTextView.", "textViewAdapter");    // shouldn't happen

            // map
            _view = view.ToITextView();

            if (!_eventsAdded)
            {
                _eventsAdded = true;

                // The PasteCommand instance is not stored here, and the _eventsAdded guard ensures
                // only one is created per language object.
                new PasteCommand(view);

                var om = EditorParts.OutliningManagerService.GetOutliningManager(_view);
                // The handler removes this subscription itself, so it fires at most once.
                om.OutliningEnabledChanged += Outlining_OutliningEnabledChanged;
            }

            if (_triggerchange == null)
            {
                // The watcher is bound to the document buffer of the first view seen, and later
                // views reuse it.
                _triggerchange = new TriggerChangedEvent(_view.TextDataModel.DocumentBuffer, new string[] { "<?", "?>", "<?php" });
                _triggerchange.Changed += Trigger_Change;
            }

            // Language blocks are refreshed on every call, before the filter is handed back.
            PhpLanguageBlockManager.Update(_view);
            var filter = PhpTextViewFilter.GetOrCreate(_view);
            // The next target is reassigned on every call, so the filter always forwards to the
            // most recently supplied chain.
            filter._next = pNextCmdTarget;
            pTextViewFilter = filter;

            return VSConstants.S_OK;
        }

        int IVsContainedLanguage.Refresh(uint dwRefreshMode)
        {
            return VSConstants.S_OK;
        }

        int IVsContainedLanguage.SetBufferCoordinator(IVsTextBufferCoordinator pBC)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsContainedLanguage.SetHost(IVsContainedLanguageHost pHost)
        {
            _pHost = pHost;
            return VSConstants.S_OK;
        }

        int IVsContainedLanguage.WaitForReadyState()
        {
            return VSConstants.S_OK;
        }
        #endregion

        #region Helper Methods

        void Trigger_Change(object sender, Microsoft.VisualStudio.Text.TextContentChangedEventArgs e)
        {
            // The sender is the watcher created in GetTextViewFilter, and the buffer it watches is
            // the one re-scanned.
            var tce = (TriggerChangedEvent)sender;
            PhpLanguageBlockManager.Update(tce.TextBuffer);
        }

        void Outlining_OutliningEnabledChanged(object sender, OutliningEnabledEventArgs e)
        {
            var outlining_manager = (IOutliningManager)sender;
            // Unsubscribing first makes this a one-shot reaction to the first enabled-state
            // change.
            outlining_manager.OutliningEnabledChanged -= Outlining_OutliningEnabledChanged;
            // update later, when document is indexed:
            IdleHandlerService.GetService().OnIdle += UpdateHtmlOutlining;
        }

        void UpdateHtmlOutlining(object sender, IdleEventArgs args)
        {
            var idlesvc = (IIdleHandlerService)sender;
            // Removing the handler keeps each scheduling to a single run.
            idlesvc.OnIdle -= UpdateHtmlOutlining;  // unregister
            // If no window frame is found for the view, nothing is changed, including the
            // outlining manager's Enabled flag.
            if (Utils.TryGetWindowFrame(_view, out var wf))
            {
                // The saved option decides the action: true starts auto-hiding, false stops hiding
                // all, and the manager's Enabled flag is then set to match.
                var enabled = OptionsService.GetOptions().AdvancedOptions.OutliningEnabled;
                if (enabled)
                    OutliningCommand.InvokeExecStartAutohiding(wf);
                else
                    OutliningCommand.InvokeExecStopHidingAll(wf);

                var om = EditorParts.OutliningManagerService.GetOutliningManager(_view);
                om.Enabled = enabled;
            }
        }

        IVsTextView GetTextViewForIntellisenseHost(IVsIntellisenseHost pISenseHost)
        {
            if (pISenseHost == null)
            {
                throw new ArgumentNullException(nameof(pISenseHost));
            }

            //get the text views in the primary/secondary view
            IVsTextView textView;
            // The primary view is checked before the secondary one, and a view matches only if its
            // IntelliSense host is the same object that was passed in.
            if (ErrorHandler.Succeeded(_codeWindow.GetPrimaryView(out textView)) && GetIVsIntellisenseHostForTextView(textView) == pISenseHost)
            {
                return textView;
            }
            if (ErrorHandler.Succeeded(_codeWindow.GetSecondaryView(out textView)) && GetIVsIntellisenseHostForTextView(textView) == pISenseHost)
            {
                return textView;
            }

            // A null result is turned into an ArgumentException by GetTextViewFilter.
            return null;
        }

        void OnTextViewClosed(object sender, EventArgs e)
        {
        }
    }
    #endregion
}
