using System;

namespace PHP.VisualStudio.Language.HtmlEditor
{
    /// <summary>
    /// Exported by the PHP-in-HTML editor: turns the HTML editor's format-on-paste off until the
    /// returned lock is disposed, so a paste that PHP formats is not formatted twice.
    /// </summary>
    public interface IHtmlxSuspendFormatOnPasteProvider
    {
        IDisposable CreateSuspendLock();
    }
}
