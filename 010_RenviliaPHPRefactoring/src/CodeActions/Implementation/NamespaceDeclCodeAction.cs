/*
 * Turns a braced namespace declaration `namespace A { ... }` into the statement form `namespace A;
 * ...` as one compound edit. It is offered only when the declaration uses braces, its body span is
 * valid and the selection touches the namespace name. The edit is three replacements computed
 * against the same original buffer. The gap from the name through the opening brace becomes `;`,
 * the closing brace is dropped, and the text between the braces is reindented to the indentation
 * found at the start of the declaration.
 */
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    sealed class NamespaceDeclCodeAction : CodeActionProvider<NamespaceDecl>
    {
        public override void Resolve(IList<ICodeAction> result, global::PHP.VisualStudio.Language.Nodes.Project.IProjectContainer project, NamespaceDecl element, Span range)
        {
            // IsSimpleSyntax already excludes the `namespace A;` form, and checking the opening
            // token for `{` makes the offsets below land on brace characters.
            if (!element.IsSimpleSyntax && element.Body != null && element.Body.OpeningToken == Tokens.T_LBRACE)
            {
                if (element.Body.Span.IsValid)
                {
                    if (element.QualifiedName.Span.IntersectsWith(range))
                    {
                        result.Add(new SimpleCompoundCodeAction("Convert to simple namespace syntax", KnownCodeActions.ReplaceWithSimpleNamespace, element.Span, (tokens) =>
                        {
                            var changes = new List<TextReplacement>();
                            // content:
                            changes.Add(new TextReplacement
                            {
                                Span = Span.FromBounds(element.QualifiedName.Span.End, element.Body.Span.Start + 1),// content: replace trailing `{ `with `; `
                                NewText = ";",
                            });
                            // Body.Span.End - 1 is the closing brace itself, so this one-character
                            // span removes just that brace.
                            changes.Add(new TextReplacement
                            {
                                Span = new Span(element.Body.Span.End - 1, 1),// content: cut trailing `}`
                                NewText = string.Empty,
                            });
                            // indent:
                            var indentstr = CodeActionsHelper.IndentStringAt(tokens, element.Span.Start);
                            // The inner range excludes both braces and therefore does not overlap
                            // the other two replacements. For example, with the body spanning
                            // offsets 10 to 30, it covers 11 up to 29, the first replacement ends
                            // at 11 and the brace removal starts at 29.
                            var namespacedecl = Span.FromBounds(element.Body.Span.Start + 1, element.Body.Span.End - 1);
                            changes.Add(new TextReplacement
                            {
                                Span = namespacedecl,
                                NewText = CodeActionsHelper.AdjustIndent(tokens.GetText(namespacedecl), indentstr),
                            });
                            // finish
                            return changes;
                        }));
                    }
                }
            }
        }
    }
}
