/*
 * Registers a chain of classifier providers for Phalanger buffers, plus one for the Phalanger
 * Signature Help content type. Each provider keeps exactly one classifier per buffer, stored in
 * the buffer's property bag and keyed by the classifier type, so repeated requests and several
 * views over one buffer share the same instance. The Order attributes arrange the PHP providers
 * relative to each other and to the HTML classification providers: the base classifier comes
 * first, and the HTML, AST, doc and later classifiers are layered after it.
 */
using PHP.VisualStudio.Language.Classify;
using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.Editor.MEF
{
    /// <summary>
    /// Ordered after each of three HTML classification provider names; its Name is the anchor that
    /// the other Phalanger providers in this file order against.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [Order(After = "Microsoft.Html.Editor.Classification.HtmlClassificationProvider")]
    [Order(After = "Microsoft.WebTools.Languages.Html.Editor.Classification.HtmlClassificationProvider")]
    [Order(After = "Microsoft.WebTools.Languages.Extensions.HtmlTemplates.Classify.HtmlTemplatesClassifierProvider")]    
    [ContentType("Phalanger")]
    [Name("PhpClassifierProvider")]
    internal sealed class PhpClassifierProvider : IClassifierProvider
    {
        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            // GetOrCreateSingletonProperty runs the factory only on the first call for this
            // buffer; later calls return the stored PhpClassifier.
            return buffer.Properties.GetOrCreateSingletonProperty<PHP.VisualStudio.Language.Classify.PhpClassifier>
                (()=>new PHP.VisualStudio.Language.Classify.PhpClassifier(buffer));
        }
    }

    /// <summary>
    /// Placed after the base provider; the RegEx, unused-alias and error providers order after this
    /// one by its name.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [Order(After = "PhpClassifierProvider")]
    [ContentType("Phalanger")]
    [Name("PhpAstClassifierProvider")]
    internal sealed class PhpAstClassifierProvider : IClassifierProvider
    {
        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty<PHP.VisualStudio.Language.Classify.PhpAstClassifier>
                (() => new PHP.VisualStudio.Language.Classify.PhpAstClassifier(buffer));
        }
    }

    /// <summary>
    /// Ordered after the AST provider, so it comes later in the chain than both the base and AST
    /// classifiers.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [Order(After = "PhpAstClassifierProvider")]
    [ContentType("Phalanger")]
    [Name("RegExClassifierProvider")]
    internal sealed class RegExClassifierProvider : IClassifierProvider
    {
        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty<PHP.VisualStudio.Language.Classify.RegexClassifier>
                (() => new PHP.VisualStudio.Language.Classify.RegexClassifier(buffer));
        }
    }

    /// <summary>
    /// Ordered only relative to the base provider; the to-do provider then orders after this one.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [Order(After = "PhpClassifierProvider")]
    [ContentType("Phalanger")]
    [Name("PhpDocClassifierProvider")]
    internal sealed class PhpDocClassifierProvider : IClassifierProvider
    {
        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty<PHP.VisualStudio.Language.Classify.PhpDocClassifier>
                (() => new PHP.VisualStudio.Language.Classify.PhpDocClassifier(buffer));
        }
    }

    /// <summary>
    /// Ordered after the doc provider, which itself follows the base provider, giving base, then
    /// doc, then to-do.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [Order(After = "PhpDocClassifierProvider")]
    [ContentType("Phalanger")]
    [Name("PhpToDoClassifierProvider")]
    internal sealed class PhpToDoClassifierProvider : IClassifierProvider
    {
        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty<PHP.VisualStudio.Language.Classify.ToDoClassifier>
                (() => new PHP.VisualStudio.Language.Classify.ToDoClassifier(buffer));
        }
    }

    /// <summary>
    /// Pinned between the base and AST providers by its After and Before constraints.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [Order(After = "PhpClassifierProvider", Before = "PhpAstClassifierProvider")]
    [ContentType("Phalanger")]
    [Name("PhpHtmlClassifierProvider")]
    internal sealed class PhpHtmlClassifierProvider : IClassifierProvider
    {
        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty<PHP.VisualStudio.Language.Classify.PhpHtmlClassifier>
                (() => new PHP.VisualStudio.Language.Classify.PhpHtmlClassifier(buffer));
        }
    }

    /// <summary>
    /// Shares its After constraint with the RegEx and error providers, so no order among those
    /// three is set here.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [Order(After = "PhpAstClassifierProvider")]
    [ContentType("Phalanger")]
    [Name("UnusedAliasClassifierProvider")]
    internal sealed class UnusedAliasClassifierProvider : IClassifierProvider
    {
        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty<PHP.VisualStudio.Language.Classify.UnusedAliasClassifier>
                (() => new PHP.VisualStudio.Language.Classify.UnusedAliasClassifier(buffer));
        }
    }

    /// <summary>
    /// Its Name lacks the Provider suffix the others use, so an Order naming this provider must use
    /// PhpErrorClassifier.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [Order(After = "PhpAstClassifierProvider")]
    [ContentType("Phalanger")]
    [Name("PhpErrorClassifier")]
    internal sealed class PhpErrorClassifierProvider : IClassifierProvider
    {
        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty<PHP.VisualStudio.Language.Classify.PhpErrorClassifier>
                (() => new PHP.VisualStudio.Language.Classify.PhpErrorClassifier(buffer));
        }
    }

    /// <summary>
    /// Serves the separate Phalanger Signature Help content type and carries no Name or Order, so
    /// it stands outside the chain above.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [ContentType("Phalanger Signature Help")]
    internal class SignatureHelpClassifierProvider : IClassifierProvider
    {
        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty<PHP.VisualStudio.Language.Classify.PhpSignatureHelpClassifier>
                (() => new PHP.VisualStudio.Language.Classify.PhpSignatureHelpClassifier(buffer));
        }
    }
}
