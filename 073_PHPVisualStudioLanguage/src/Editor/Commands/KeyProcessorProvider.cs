/*
 * Provides a key processor for document views of PHP, projection and HTML content. It routes
 * Escape and Delete key-up events to the current ComposeLens session.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using PHP.VisualStudio.Language.Editor.ComposeLens;

namespace PHP.VisualStudio.Language.Editor.Commands
{
    /// <summary>
    /// Ordered before "default", so this processor sees key events ahead of the default processors.
    /// </summary>
    [Export(typeof(IKeyProcessorProvider))]
    [Name("PHP Editor Key Processor")]
    [Order(Before = "default")]
    [ContentType("Phalanger")]
    [ContentType("PHPProjection")]
    [ContentType("htmlx")]
    [ContentType("html")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal class KeyProcessorProvider : IKeyProcessorProvider
    {
        #region IKeyProcessorProvider

        public KeyProcessor GetAssociatedProcessor(IWpfTextView wpfTextView)
        {
            // A null view gets no processor instead of an exception from the constructor.
            if (wpfTextView == null) return null;
            return new PhpEditorKeyProcessor(wpfTextView);
        }

        sealed class PhpEditorKeyProcessor : KeyProcessor
        {
            /// <summary>Text view this processor is associated with. Cannot be <c>null</c>.</summary>
            public IWpfTextView TextView { get; }

            public PhpEditorKeyProcessor(IWpfTextView textView)
            {
                TextView = textView ?? throw new ArgumentNullException(nameof(textView));
            }

            /// <summary>
            /// Key events already handled by other processors are not passed to this processor.
            /// </summary>
            public override bool IsInterestedInHandledEvents => false;

            public override void PreviewKeyUp(KeyEventArgs args)
            {
                if (args.Key == Key.Escape)
                {
                    // Escape dismisses the session if there is one. The event is never marked
                    // handled, so other processors still see it.
                    ComposeLensSessionProvider.GetSessionInternal(this.TextView)?.Dismiss();
                }
                else if (args.Key == Key.Delete)
                {
                    // Delete is passed to the session as the character '\x7f'. Only a true result
                    // marks the event handled; with no session the comparison is false.
                    if (ComposeLensSessionProvider.GetSessionInternal(this.TextView)?.HandleTypeChar('\x7f') == true)
                    {
                        args.Handled = true;
                    }
                }
            }

        }

        #endregion
    }
}
