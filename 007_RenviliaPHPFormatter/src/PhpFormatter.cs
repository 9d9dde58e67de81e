/*
 * Formats PHP code by building a chain of composers, each wrapping the one before it, around a
 * printer. A TokenVisitor then walks the syntax tree together with its source tokens and feeds
 * each token to the outermost composer. The tree context and the whitespace service are created
 * once and shared by every composer in the chain. Once the walk finishes, the formatted text is
 * read back from that outermost composer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Formats PHP code: prints the syntax tree with its source tokens through the chain of composers the settings
    /// configure.
    /// </summary>
    public static class PhpFormatter
    {
        /// <summary>
        /// Formats the whole document.
        /// </summary>
        public static string Format(GlobalCode ast, TokensBuffer tokens, IFormatSettings settings)
        {
            // An invalid range selects the plain PrintingComposer, so the whole document is
            // formatted, and the formatting cannot be cancelled.
            return FormatCore(ast, tokens, settings, Span.Invalid, CancellationToken.None).GetSourceCode();
        }

        /// <summary>
        /// Formats the code within <paramref name="range"/>. The key is the span of the original text the value replaces;
        /// an invalid key with a text means the whole document, an invalid key with an empty text means nothing to change.
        /// </summary>
        public static KeyValuePair<Span, string> FormatSelection(GlobalCode ast, TokensBuffer tokens, IFormatSettings settings, Span range, CancellationToken ct = default)
        {
            var composer = FormatCore(ast, tokens, settings, range, ct);
            var text = composer.GetSourceCode();

            // Only a formatted selection reports a replacement span. A whole-document result
            // always comes back under an invalid key.
            if (range.IsValid)
            {
                var span = composer.SourceCodeSpan;
                // An invalid SourceCodeSpan after a selection is turned into an invalid key with
                // empty text, which tells the caller there is nothing to replace.
                return span.IsValid
                    ? new KeyValuePair<Span, string>(span, text)
                    : new KeyValuePair<Span, string>(Span.Invalid, string.Empty);
            }

            return new KeyValuePair<Span, string>(Span.Invalid, text);
        }

        static IFormattingComposer FormatCore(GlobalCode ast, TokensBuffer tokens, IFormatSettings settings, Span range, CancellationToken ct)
        {
            // All three inputs are checked before anything is built, so a null input throws before
            // any token is visited.
            if (ast == null) throw new ArgumentNullException(nameof(ast));
            if (tokens == null) throw new ArgumentNullException(nameof(tokens));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            var context = new TreeContext(ast);
            var builder = new PhpComposerBuilder(settings, tokens, context);
            // The composer builder also serves as the whitespace service passed to each composer
            // in the chain.
            IWhiteSpaceService ws = builder;

            // innermost: the printer; outermost: the first composer the tokens reach
            var printer = range.IsValid ? new TokenPrintingComposer(range) : new PrintingComposer();
            // Composers are added from the inside out, so the ones added last see each token
            // first. The order decides which transformation runs before which, and
            // CodeConversionComposer, added last, comes first.
            IFormattingComposer composer = printer;
            // The composers added under settings checks exist in the chain only when their setting
            // is true. Otherwise tokens skip that step.
            if (settings.GetSettingValue<bool>(KnownSettings.OffsetPhpBlocks))
            {
                composer = new IndentOffsetComposer(composer, context, settings, ws);
            }
            composer = new SingleExprIndentComposer(composer, context, settings, ws);
            composer = new CommentComposer(composer, context, settings, ws);
            composer = new IndentComposer(composer, context, settings, ws, range, tokens);
            composer = new BlankLinesLimitter(composer, context, settings, ws, tokens);
            composer = new AligningComposer(composer, context, settings, ws, tokens);
            composer = new PrettyPrintComposer(composer, context, settings, ws);
            if (settings.GetSettingValue<bool>(KnownSettings.InlineHeredoc))
            {
                composer = new HeredocCompacting(composer, context, ws);
            }
            if (settings.GetSettingValue<bool>(KnownSettings.MultilineClosureArrowOnNewLine))
            {
                composer = new ArrowCompacting(composer, context, ws);
            }
            composer = new ReturnTypeCompacting(composer, context, settings, ws);
            if (settings.GetSettingValue<bool>(KnownSettings.DeclCompactEmptyBody))
            {
                composer = new EmptyFuncCompacting(composer, context, settings, ws);
            }
            composer = ElementsWrapComposer.Create(composer, context, settings, ws, tokens);
            composer = new NewLineComposer(composer, context, settings, ws);
            // ReformatComposer is given the printer directly, next to the composer it wraps, so it
            // can reach the innermost output.
            composer = new ReformatComposer(composer, context, settings, printer, ws);
            composer = new CodeConversionComposer(composer, context, settings, ws);

            // The cancellation wrapper is used only for the visitor. The caller gets the unwrapped
            // chain, which is read afterwards and is not cancelled.
            var visitor = new TokenVisitor(context, new CancellableComposer(composer, ct), tokens);
            visitor.VisitElement(ast);

            return composer;
        }

        /// <summary>
        /// Stops the printing when the formatting is cancelled.
        /// </summary>
        sealed class CancellableComposer : ITokenComposer
        {
            readonly ITokenComposer _composer;
            readonly CancellationToken _ct;

            public CancellableComposer(ITokenComposer composer, CancellationToken ct)
            {
                _composer = composer;
                _ct = ct;
            }

            public void ConsumeToken(Tokens token, string text, Span position)
            {
                // Cancellation is checked before each token. It throws OperationCanceledException
                // and stops the walk partway, so no result is returned.
                _ct.ThrowIfCancellationRequested();
                _composer.ConsumeToken(token, text, position);
            }
        }
    }
}
