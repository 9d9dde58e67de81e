/*
 * Registers smart indentation for the "Phalanger" and "PHP" content types. Each text view is
 * handed to the static factory in the Editor namespace, which builds its indenter.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Editor;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PHP.VisualStudio.Language.MEF.Editor
{
    [Export(typeof(ISmartIndentProvider))]
    [ContentType("Phalanger")]
    [ContentType("PHP")]
    internal sealed class SmartIndentProvider : ISmartIndentProvider
    {
        [ImportMany]
        internal IEnumerable<ISmartIndentProvider> SmartIndentProviders { get; set; }

        #region ISmartIndentProvider Members

        public ISmartIndent CreateSmartIndent(ITextView textView)
        {
            // The MEF class only registers the indenter; the static helper with the same class
            // name decides how lines are indented.
            return PHP.VisualStudio.Language.Editor.SmartIndentProvider.CreateSmartIndent(textView);
        }

        #endregion
    }
}
