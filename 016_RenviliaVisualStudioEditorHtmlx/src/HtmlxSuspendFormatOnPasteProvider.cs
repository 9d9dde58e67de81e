/*
 * Exported through MEF, hands out disposable locks that turn off the HTML format-on-paste setting
 * and restore it on dispose. The setting is static, so each lock saves the value present when it
 * was created, and nested locks must be disposed in reverse order to bring back the first value.
 */
using Microsoft.WebTools.Languages.Html.Editor.Settings;
using PHP.VisualStudio.Language.HtmlEditor;
using System;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    [System.ComponentModel.Composition.Export(typeof(IHtmlxSuspendFormatOnPasteProvider))]
    class HtmlxSuspendFormatOnPasteProvider : IHtmlxSuspendFormatOnPasteProvider
    {
        public IDisposable CreateSuspendLock()
        {
            return new SuspendFormatOnPasteLock();
        }

        private sealed class SuspendFormatOnPasteLock : IDisposable
        {
            private readonly bool _previousState;

            public SuspendFormatOnPasteLock()
            {
                _previousState = HtmlSettings.FormatOnPaste;
                HtmlSettings.FormatOnPaste = false;
            }

            void IDisposable.Dispose()
            {
                HtmlSettings.FormatOnPaste = _previousState;
            }
        }
    }
}
