/*
 * Computes Blade folding ranges by lexing the text and pairing each opening directive with its
 * closing directive or next branch through a stack of open blocks. Derived classes supply the
 * snapshot's text, the offset-to-position conversion and the range type. Opening names come from a
 * fixed table first, then from the project's if directives, which are gathered only when a tag is
 * missing from the table.
 */
using System;
using System.Collections.Generic;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using Renvilia.PHP.Blade;
using Renvilia.PHP.Blade.Keywords;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter.Blade
{
    public abstract class BladeFoldingResolver<TTextSnap, TFoldingRange>
    {
        /// <summary>
        /// Case-insensitive lookup from an opening directive to the closing name expected for it;
        /// hasSection and sectionMissing close with endif.
        /// </summary>
        static readonly Dictionary<string, string> s_bladepairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "if", "endif" }, { "for", "endfor" }, { "foreach", "endforeach" }, { "forelse", "endforelse" }, { "while", "endwhile" }, { "switch", "endswitch" },
                { "can", "endcan" }, { "canany", "endcanany" }, { "auth", "endauth" }, { "push", "endpush" }, { "pushIf", "endPushIf" }, { "pushOnce", "endPushOnce" }, { "prepend", "endprepend" },
                { "fragment", "endfragment" }, { "once", "endonce" }, { "error", "enderror" }, { "unless", "endunless" }, { "isset", "endisset" }, { "empty", "endempty" }, { "guest", "endguest" },
                { "env", "endenv" }, { "production", "endproduction" }, { "section", "endsection" }, { "hasSection", "endif" }, { "sectionMissing", "endif" }, { "session", "endsession" }, { "verbatim", "endverbatim" },
                { "php", "endphp" }
            };

        protected abstract string GetText(TTextSnap snap);

        protected abstract TFoldingRange CreateFoldingRange(ShortPosition start, ShortPosition end);

        protected abstract ShortPosition ToPosition(TTextSnap snap, int p);

        public void CollectBladeFolding(List<TFoldingRange> result, TTextSnap snap, IProject project, bool treatMultilineDirectivesAsFolding = false)
        {
            // Built only when a tag misses s_bladepairs; each project if directive maps to its
            // name with an end prefix added.
            Lazy<Dictionary<string, string>> ifDirectives = new Lazy<Dictionary<string, string>>(() =>
            {
                var ifDirectives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var dir in project.Collect<IBladeDirectivesProvider, BladeKeywordMeta>(provider => provider.Directives, true))
                {
                    if (dir.IsIfDirective)
                    {
                        ifDirectives[dir.Name] = StringExtension.AdjustIdentifier("end", dir.Name, StringExtension.NamingConvention.AddPrefixBeforeFirstLetter);
                    }
                }

                return ifDirectives;
            }, System.Threading.LazyThreadSafetyMode.None);

            var text = GetText(snap);

            using (var stackScope = StackPool<BladeBlockOpening>.Scoped(out var stack))
            {
                foreach (var token in BladeLexer.Tokenize(text))
                {
                    if (token.Token == BladeTokenType.Tag)
                    {
                        // e.g. @if (foo)
                        var tokenText = text.AsSpan(token.Span).Trim("@ ".AsSpan());

                        // Any tag starting with else, such as elseif, is a branch of the top
                        // block, while @empty is a branch only inside forelse.
                        var isOpeningElse = tokenText.StartsWith("else".AsSpan(), StringComparison.Ordinal);
                        var isEmpty = tokenText.Equals("empty".AsSpan(), StringComparison.Ordinal);

                        // Closing names are compared case-sensitively, unlike the opening lookup;
                        // a tag that matches neither the top block nor a known opening, such as a
                        // mismatched closer, is ignored and leaves the stack unchanged.
                        if (stack.TryPeek(out var lastOpeningToken) && (tokenText.Equals(lastOpeningToken.expectedClosing.AsSpan(), StringComparison.Ordinal)
                            || isOpeningElse
                            || (isEmpty && string.Equals(lastOpeningToken.expectedClosing, "endforelse", System.StringComparison.OrdinalIgnoreCase))))
                        {
                            // closing directive or a branch of the last opened block, e.g. @endif or @else
                            stack.Pop();

                            var foldingStart = ToPosition(snap, lastOpeningToken.position);
                            var foldingEnd = ToPosition(snap, token.Span.Start);
                            if (foldingStart.Line < foldingEnd.Line)
                            {
                                result.Add(CreateFoldingRange(foldingStart, new ShortPosition(foldingEnd.Line - 1, int.MaxValue)));
                            }

                            if (isOpeningElse || (isEmpty && string.Equals(lastOpeningToken.expectedClosing, "endforelse", System.StringComparison.OrdinalIgnoreCase)))
                            {
                                stack.Push(new BladeBlockOpening { position = token.Span.Start, expectedClosing = lastOpeningToken.expectedClosing });
                            }
                        }
                        else
                        {
                            // opening directive, e.g. @if

                            if (s_bladepairs.TryGetValue(tokenText.ToString(), out var bracePairForward) || ifDirectives.Value.TryGetValue(tokenText.ToString(), out bracePairForward))
                            {
                                // Outside forelse, @empty lands here and opens its own block
                                // expecting endempty.
                                stack.Push(new BladeBlockOpening { position = token.Span.Start, expectedClosing = bracePairForward });
                            }
                        }

                        if (treatMultilineDirectivesAsFolding && token.HasArgs)
                        {
                            var argsStart = ToPosition(snap, token.ArgsSpan.Start);
                            var argsEnd = ToPosition(snap, token.ArgsSpan.End);
                            if (argsStart.Line < argsEnd.Line)
                            {
                                result.Add(CreateFoldingRange(argsStart, new ShortPosition(argsEnd.Line - 1, int.MaxValue)));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Offset of the opening tag and the closing name that ends it; blocks left open at the end
        /// of the text produce no range.
        /// </summary>
        struct BladeBlockOpening
        {
            public int position;
            public string expectedClosing;
        }
    }
}
