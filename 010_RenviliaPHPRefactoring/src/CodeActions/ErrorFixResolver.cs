/*
 * Turns a reported analysis error into quick-fix actions. GetCodeFixes is an iterator. It first
 * yields the error's own suggestion, then adds fixes chosen by the error's type: renaming an
 * unknown property to a similar field name, rewriting a deprecated utf8_encode call, deleting
 * extra arguments, adding a nullable marker to a parameter type, or removing redundant
 * parentheses. Each fix is an ErrorFixCodeAction holding either fixed replacement text or a
 * function that builds that text from the token buffer when Apply runs. IsAppliable decides from
 * the caret position whether the fix applies.
 */
using System;
using System.Collections.Generic;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.VisualStudio.Resources;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Text;
using Renvilia.PHP.CodeSense.Parser;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    /// <summary>
    /// Provides support to fix a <see cref="CommonError"/>.
    /// </summary>
    static class ErrorFixResolver
    {
        /// <summary>
        /// Provides enumerator of code actions to fix given error.
        /// </summary>
        internal static IEnumerable<IErrorFixCodeAction> GetCodeFixes(IProjectContainer project, CommonError error)
        {
            

            // "Suggestion", suggested fixer in the error
            if (error.Suggestion != null)
            {
                // The suggestion is both the title and the replacement text, and it replaces the
                // whole error span.
                yield return new ErrorFixCodeAction(error, error.Suggestion, error.Suggestion);
            }

            switch (error)
            {
                case PsrClassNameMissmatchError psrClassMissmatchError:
                    {
                        // No fix when the class names already agree or no expected name is known.
                        // Otherwise the title shows the actual and expected names, and the
                        // expected name becomes the new text.
                        if (psrClassMissmatchError.ActualFQN.Name == psrClassMissmatchError.ExpectedFQN.Name || psrClassMissmatchError.ExpectedFQN.IsEmpty())
                            break; // nothing to fix

                        //psr.0
                        yield return new ErrorFixCodeAction(
                            psrClassMissmatchError,
                            string.Format(Issues.PsrClassNameMissmatchTitle, psrClassMissmatchError.ActualFQN.Name.Value, psrClassMissmatchError.ExpectedFQN.Name.Value),
                            psrClassMissmatchError.ExpectedFQN.Name.Value);
                        break;
                    }

                    // rename field in unknown property
                case UnknownPropertyError x:
                    {
                        // One action per suggested field name. An empty suggestion list yields
                        // nothing.
                        foreach (var p in ResolveFieldNameSuggestions(project, x))
                        {
                            yield return new ErrorFixCodeAction(x, string.Format(Issues.FixUnknownPropertyTitle, p), p);
                        }
                        break;
                    }

                // The case is taken only when SuggestFix builds a fix. Any other deprecated
                // construct gets no action here.
                case DeprecatedConstructError x when SuggestFix(x, out var c):
                    {
                        yield return c;
                        break;
                    }

                case TooManyArgsError x:
                    {
                        // Replacing RemoveSpan with empty text deletes the extra arguments.
                        yield return new ErrorFixCodeAction(
                            error, Issues.RemoveUnnecessaryArgs, x.RemoveSpan,
                            _ => string.Empty);
                        break;
                    }

                case Renvilia.PHP.ControlFlow.Analysis.Errors.ImplicitlyNullableParameterError param:
                    {
                        // A zero-length span at the start of the type inserts "?" in front of it,
                        // so `int $x = null` becomes `?int $x = null`.
                        yield return new ErrorFixCodeAction(
                            error, Issues.AddNullableTypeHint, new Span(param.TypeRefSpan.Start, 0),
                            _ => "?");
                        break;
                    }

                // Offered only when the reported span starts at the same position as the full
                // parenthesized span, and that span is long enough to hold both parentheses.
                case UnnecessaryParenthesesError unnecessary_paren when unnecessary_paren.Span.Start == unnecessary_paren.EntireSpan.Start && unnecessary_paren.EntireSpan.Length >= 2:
                    {
                        yield return new ErrorFixCodeAction(
                            error, "Remove unnecessary parentheses", unnecessary_paren.EntireSpan,
                            tokens =>
                            {
                                // The text between the two parentheses, with surrounding
                                // whitespace trimmed.
                                var replaced = tokens.GetText(Span.FromBounds(unnecessary_paren.EntireSpan.Start + 1, unnecessary_paren.EntireSpan.End - 1)).Trim();

                                var before = tokens.GetText(new Span(unnecessary_paren.EntireSpan.Start - 1, 1))[0];
                                var after = tokens.GetText(new Span(unnecessary_paren.EntireSpan.End, 1))[0];

                                // adding spaces if there was a letter adjacent the parentheses
                                if (char.IsLetterOrDigit(before) || before == '_')
                                {
                                    replaced = " " + replaced;
                                }
                                if (char.IsLetterOrDigit(after) || after == '_')
                                {
                                    replaced = replaced + " ";
                                }

                                return replaced;
                            }, KnownCodeActions.RemoveParentheses);
                        break;
                    }
            }
        }

        static bool SuggestFix(Renvilia.PHP.ControlFlow.Analysis.Errors.DeprecatedConstructError err, out ErrorFixCodeAction fix)
        {
            fix = null;

            // Handles only direct calls to utf8_encode with exactly one argument that has an
            // expression. In every other case fix stays null and the caller offers nothing.
            if (err.Element is DirectFcnCall call)
            {
                if (call.FullName.OriginalName.Equals(QualifiedName.Parse("utf8_encode", true)))
                {
                    var param_count = call.CallSignature.Parameters.GetParamsCount();
                    if (param_count == 1)
                    {
                        var param = call.CallSignature.GetParamExpr(0);

                        if (param != null)
                        {
                            // utf8_encode(expr) -> mb_convert_encoding(expr, 'UTF-8', 'ISO-8859-1')
                            fix = new ErrorFixCodeAction(
                                err, null, call.Span,
                                tokens => $"mb_convert_encoding({tokens.GetText(param.EntireSpan())}, 'UTF-8', 'ISO-8859-1')");
                        }
                    }
                }
            }

            return fix != null;
        }

        static ValueList<string> ResolveFieldNameSuggestions(IProjectContainer project, UnknownPropertyError x)
        {
            // Candidates are gathered across every type in x.OfType. Nothing is returned when the
            // error has no types or no project is given.
            var valid_names = new ValueList<string>();

            if (x.OfType != null && x.OfType.Count != 0 && project != null)
            {
                var refgraph = ClassRefGraph.Get(project.Tables);
                var name = x.PropertyName;

                foreach (var tname in x.OfType)
                {
                    if (refgraph[tname].TypeInfo is ITypeNode type)
                    {
                        foreach (var f in type.Fields)
                        {
                            // Only fields whose name length is within 3 of the unknown name are
                            // considered. Example: "nme" against "name" differs by 1.
                            if (Math.Abs(f.Name.Length - name.Value.Length) <= 3)
                            {
                                // match CASE-INSENSITIVELY while matching case would be proposed if needed
                                if (String.Equals(f.Name, name.Value, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // exact match (case insensitive)
                                    var exact = new ValueList<string>();
                                    exact.Add(f.Name);
                                    return exact;
                                }
                                else if (f.Name.IndexOf(name.Value, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    name.Value.IndexOf(f.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    valid_names.Add(f.Name);
                                }
                            }
                        }
                    }
                }
            }

            return valid_names;
        }
    }

    /// <summary>
    /// Represents a fix to an error.
    /// </summary>
    class ErrorFixCodeAction : IErrorFixCodeAction
    {
        /// <summary>
        /// Gets the error that is handled by this fix.
        /// </summary>
        public CommonError Error { get; }

        /// <summary>
        /// Gets the text to be written instead at <see cref="CommonError.Span"/>.
        /// </summary>
        string Replacement { get; }

        /// <summary>
        /// Gets the title of the fix.
        /// </summary>
        public string Title { get; }

        /// <summary>
        /// Gets the span coverage of the fix.
        /// </summary>
        public Span AppliableSpan { get; }

        /// <summary>
        /// Gets optional code actions information.
        /// </summary>
        public CodeActionInfo Info => _Info ?? new CodeActionInfo("ErrorFixCodeAction", CodeActionType.QuickFix, preferred: false);
        /// <summary>
        /// When no info was given, Info returns a new default quick-fix info, not marked preferred,
        /// on each read.
        /// </summary>
        CodeActionInfo? _Info;

        /// <summary>
        /// Gets the function to provide the replacement.
        /// </summary>
        readonly Func<TokensBuffer, string> _replacementFunc;

        /// <summary>
        /// Initialize fixer with a replacement text.
        /// </summary>
        public ErrorFixCodeAction(CommonError err, string title, string newtext)
        {
            // Text-based fix: the title is required, a null text becomes an empty string, and the
            // error's own span is replaced. _replacementFunc stays null here.
            this.Title = title ?? throw new ArgumentNullException(nameof(title));
            this.Error = err ?? throw new ArgumentNullException(nameof(err));
            this.Replacement = newtext ?? String.Empty;
            this.AppliableSpan = err.Span;
        }

        /// <summary>
        /// Initialize fixer.
        /// </summary>
        public ErrorFixCodeAction(CommonError err, string title, Span span, Func<TokensBuffer, string> replacement, CodeActionInfo? info = null)
        {
            // Function-based fix: the title is not checked and may be null, while the replacement
            // function is required. Replacement stays null.
            this.Title = title;
            this.Error = err ?? throw new ArgumentNullException(nameof(err));
            this._replacementFunc = replacement ?? throw new ArgumentNullException(nameof(replacement));
            this.AppliableSpan = span;
            this._Info = info;
        }

        public TextReplacement Apply(TokensBuffer tokens, int position)
        {
            // The function takes priority over the fixed text. position is not used, and the edit
            // always covers AppliableSpan.
            return new TextReplacement
            {
                NewText = _replacementFunc?.Invoke(tokens) ?? Replacement ?? String.Empty,
                Span = this.AppliableSpan
            };
        }

        public bool IsAppliable(TokensBuffer tokens, int position)
        {
            // The position just at the span's end also counts, so a caret right after the last
            // character of the error still gets the fix.
            var result = AppliableSpan.Contains(position) || AppliableSpan.End == position;

            if (result)
            {
                // The fix applies only when it has a source for its text, either fixed text or a
                // function.
                result = this.Replacement != null || _replacementFunc != null;
            }

            return result;
        }
    }
}
