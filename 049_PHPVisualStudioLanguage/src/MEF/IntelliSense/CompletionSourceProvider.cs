/*
 * Exports a completion source provider to MEF for the "Phalanger" content type, which hands every
 * request to a provider of the same name from another namespace.
 */
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;

namespace PHP.VisualStudio.Language.MEF.IntelliSense
{
    /// <summary>
    /// Provides actual instances of the PHP completion source for a text view.
    /// </summary>
    [Export(typeof(IAsyncCompletionSourceProvider))]
    [Name("PHP Completion Source Provider")]
    [ContentType("Phalanger")]
    internal sealed class CompletionSourceProvider : IAsyncCompletionSourceProvider
    {
        /// <summary>
        /// Set once in the constructor; GetOrCreate depends on it being non-null.
        /// </summary>
        readonly IAsyncCompletionSourceProvider _provider;

        [ImportingConstructor]
        [Obsolete("MEF importing constructor", true)]
        public CompletionSourceProvider()
        {
            // The global:: prefix and full namespace keep this from resolving to this same-named
            // class.
            _provider = new global::PHP.VisualStudio.Language.IntelliSense.AsyncCompletion.CompletionSourceProvider();
        }

        public IAsyncCompletionSource GetOrCreate(ITextView textView)
        {
            return _provider.GetOrCreate(textView);
        }
    }
}
