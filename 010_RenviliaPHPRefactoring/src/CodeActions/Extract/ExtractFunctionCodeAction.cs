/*
 * Builds the edits that move a selected PHP expression or run of statements into a new function
 * and call it in their place. Apply runs flow analysis over the selection inside its enclosing
 * routine and turns the variables flowing in and out into parameters and arguments. It builds a
 * call site and a declaration named by the placeholder. It then yields two replacements: the new
 * function is inserted before the enclosing named function (or its PHPDoc), or else before the
 * selection's statement, and the selected span is replaced with the call.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Renvilia.PHP.Refactoring.CodeActions.Extract
{
    class ExtractFunctionCodeAction : ExtractCodeAction
    {
        readonly ILangElement _context;

        readonly IReadOnlyList<ILangElement> _elements;

        public override CodeActionInfo Info => KnownCodeActions.ExtractFunction;

        /// <summary>
        /// Spans from the start of the first selected element to the end of the last, so it needs
        /// at least one element.
        /// </summary>
        protected override Renvilia.PHP.Text.Span ElementsSpan
            => Text.Span.FromBounds(_elements[0].EntireSpan().Start, _elements[_elements.Count - 1].EntireSpan().End);

        public ExtractFunctionCodeAction(ILangElement context, IReadOnlyList<ILangElement> elements)
        {
            _context = context;

            _elements = elements;
        }

        public override IEnumerable<TextReplacement> Apply(TokensBuffer tokens, int position)
        {
            var containingNamedMethod = _context.LookupContainingElement<INamedFunctionDeclaration>();
            // Flow analysis is scoped to the nearest function or closure, or to the global code
            // when the selection sits at top level.
            var containingAnonymousFunction = _context.LookupContainingElement<IFunctionDeclaration>() ?? (ILangElement)_context.LookupContainingElement<GlobalCode>();
            var containingClassMethod = containingNamedMethod as MethodDecl;

            var extractExpression = _elements.Count == 1 && _elements[0] is IExpression;

            var data = ExtractFlowAnalysis.Build(_elements, containingAnonymousFunction.GetContainingRoutine());

            var functionName = Placeholder;

            // A lone out variable is returned rather than passed by reference, but only for
            // statements without return or yield; e.g. a selection that only assigns $x becomes
            // "$x = name($a);" and the body ends "return $x;".
            var returnValue = !extractExpression && !data.ReturnsValue && !data.Yields && data.OutVariables.Count == 1;

            // (IN) + (OUT)
            var inoutparams = string.Empty;

            // (IN)
            var inargs = string.Empty;

            var allvars = new HashSet<VariableName>(data.InVariables);
            if (!returnValue)
            {
                allvars.UnionWith(data.OutVariables);//parameters passed by reference (out variables do not apply when returning a single value outside of a closure)
            }

            foreach (var item in allvars)
            {
                if (inoutparams.Length != 0) inoutparams += ", ";
                if (inargs.Length != 0) inargs += ", ";
                // For in {$a} and out {$b} with returnValue false, this builds the parameters "$a,
                // &$b" and the arguments "$a, $b".
                inoutparams += (!returnValue && data.OutVariables.Contains(item) ? "&" : "") + "$" + item.Value;
                inargs += "$" + item.Value;
            }

            var callsite = functionName + "(" + inargs + ")";
            if (!extractExpression) callsite += ";";

            if (containingClassMethod != null)
            {
                // A static enclosing method calls the new private method through self::, any other
                // method through $this->.
                callsite = (containingClassMethod.Modifiers.IsStatic() ? "self::" : "$this->") + callsite;
            }

            //
            var declSrc = "function " + functionName + "(" + inoutparams + ")";

            if (containingClassMethod != null)
            {
                declSrc = (containingClassMethod.Modifiers.IsStatic() ? "private static " : "private ") + declSrc;
            }

            var calleeSrc = tokens.GetText(ElementsSpan);

            //

            var afterSrc = string.Empty;

            // replace return statements or .. with yield from ..
            // replace yields with yield from
            if (extractExpression)
            {
                // An extracted expression returns its value, and its call site has no semicolon,
                // so the call drops into the original expression unchanged.
                calleeSrc = "return " + calleeSrc + ";";

            }
            else
            {
                if (returnValue)
                {
                    Debug.Assert(data.OutVariables.Count == 1, "Multiple out variables are not suppoerted for return statements yet");

                    var returnedVar = data.OutVariables.Single();
                    afterSrc = "return $" + returnedVar.Value + ";";

                    callsite = "$" + returnedVar.Value + " = " + callsite;
                }
                else if (data.Yields)
                {
                    // A generator selection delegates to the new function so that its yielded
                    // values still reach the caller.
                    callsite = "yield from " + callsite;
                }
                else if (data.ReturnsValue)
                {
                    callsite = "return " + callsite;
                }
            }

            //

            var declsite = containingNamedMethod != null ? (ILangElement)containingNamedMethod : _elements[0] as IStatement ?? _elements[0].LookupContainingElement<IStatement>();

            // Inside a named function the new declaration goes before that function, and before
            // its PHPDoc if it has one, so the doc stays attached.
            int declstart = declsite.Span.Start;
            if (containingNamedMethod != null)
            {
                // insert in front of the PHPDoc of the containing function
                var phpdoc = declsite.GetPHPDoc();
                if (phpdoc != null)
                {
                    declstart = phpdoc.Span.Start;
                }
            }

            // The body is indented one four-space level deeper than the line where the declaration
            // is inserted.
            var declIndent = CodeActionsHelper.IndentStringAt(tokens, declstart);
            var bodyIndent = declIndent + "    ";

            var body = CodeActionsHelper.AdjustIndent(calleeSrc, bodyIndent);
            if (!string.IsNullOrEmpty(afterSrc))
            {
                body += "\n" + bodyIndent + afterSrc;
            }

            // Zero-length insertion; the trailing blank line plus declIndent puts the original
            // code back at its indentation after the new function.
            yield return new TextReplacement()
            {
                Span = new Text.Span(declstart, 0),
                NewText = declSrc + " {\n" + body + "\n" + declIndent + "}\n\n" + declIndent,
            };

            yield return new TextReplacement()
            {
                Span = ElementsSpan,
                NewText = callsite,
            };

            // free
            data.Dispose();
        }
    }
}
