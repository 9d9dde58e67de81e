using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using PHP.VisualStudio.Language.Nodes;
using System;
using System.Linq;

namespace Renvilia.PHP.Refactoring.CodeActions.Extract
{
    /// <summary>
    /// Decides whether extract action is applicable to given selection.
    /// </summary>
    static class ExtractResolver
    {
        /// <summary>
        /// Descends from the root to the smallest element, or run of siblings, that the selection
        /// covers. Returns false inside a constant declaration.
        /// </summary>
        public static bool IsExtractAvailable(GlobalCode ast, Text.Span range, out IExtractCodeAction action)
        {
            ILangElement cursor = ast;

            while (cursor != null && !(cursor is ConstantDecl))
            {
                // ignore

                if (cursor is NamespaceDecl ns && ns.IsSimpleSyntax) // ignore namespace only when simple syntax
                {
                    // A namespace with simple syntax has no braces, so its body is searched in its
                    // place.
                    cursor = ns.Body;
                }

                if (cursor.Span is Text.Span recspan && recspan.IsValid && !recspan.IntersectsWith(range))
                {
                    // not intersecting => no other child element will intersect => no result found
                    action = null;
                    return false;
                }

                // found position
                bool hasselected = range.Start <= cursor.Span.Start && range.End >= cursor.Span.End;

                if (hasselected)
                {
                    break;
                }

                var children = cursor.Children();
                if (children.Length == 0)
                {
                    break;
                }

                int firstmatch = -1, lastmatch = -1;

                for (int i = 0; i < children.Length; i++)
                {
                    var el = children[i];
                    if (el is NamespaceDecl ns2 && ns2.IsSimpleSyntax)
                    {
                        el = ns2.Body;
                    }

                    if (el.Span.IntersectsWith(range))
                    {
                        if (firstmatch < 0) firstmatch = i;
                        lastmatch = i;
                    }
                }

                if (firstmatch < 0)
                {
                    // selection is not contained in any child element => stop
                    break;
                }
                else if (firstmatch != lastmatch)
                {
                    // selection spans several sibling elements => extract them together
                    return IsExtractAvailable(cursor, children.AsSpan(firstmatch, lastmatch - firstmatch + 1), out action);
                }
                else
                {
                    // selection is contained in single subtree => descent
                    // otherwise we neither match selection to any single element or we found one from which elements will be extracted
                    cursor = children[firstmatch];
                    continue;
                }
            }

            if (cursor == null || cursor is ConstantDecl)
            {
                action = null;
                return false;
            }

            // selection start before element start | or selection completely contains given element
            bool hasSelected = range.Start <= cursor.Span.Start && range.End >= cursor.Span.End;
            // A selection that lies entirely inside an expression still counts, so that part of an
            // expression can be offered for extraction.
            bool hasIntersect = cursor is IExpression && cursor.Span.Contains(range);  // selection overlaps only expression !?

            // we need to merge siblings
            if (hasSelected || hasIntersect)
            {
                // merge siblings
                var owner = cursor.ContainingElement ?? ast;

                //
                ReadOnlySpan<ILangElement> elements;

                // Taking the block's statements leaves the braces in place at the call site.
                if (cursor is BlockStmt b)
                {
                    // "{" and "}" are not selected
                    // take individual statements inside block
                    elements = new ReadOnlySpan<ILangElement>(b.Statements);
                }
                else
                {
                    // take individual statement
                    elements = new[] { cursor };
                }

                return IsExtractAvailable(owner, elements, out action);
            }

            //
            action = null;
            return false;
        }

        /// <summary>
        /// Narrows a statement to the expression it carries, for example the right side of "$v =
        /// expr;", so that the value can be extracted.
        /// </summary>
        static bool SuggestNarrowExpression(ILangElement element, out IExpression better)
        {
            better = null;

            if (element is IExpressionStatement expressionStatement)
            {
                return SuggestNarrowExpression(expressionStatement.Expression, out better);
            }
            else if (element is IAssignmentEx assignment && assignment.Target is DirectVarUse use && use.IsMemberOf == null)
            {
                // variable = rvalue
                better = assignment.RValue;
            }
            else if (element is YieldEx yieldEx && yieldEx.KeyExpr == null)
            {
                // yield value;
                better = yieldEx.ValueExpr;
            }
            else if (element is YieldFromEx yieldFrom)
            {
                // yield from value;
                better = yieldFrom.ValueExpr;
            }
            else if (element is JumpStmt jump)
            {
                // return result;
                better = jump.Expression;
            }

            //
            return better != null;
        }

        /// <summary>
        /// A literal, or a non-empty, non-nested array built only from literals, can become a
        /// constant. Inside a constant declaration it is not suggested.
        /// </summary>
        static bool CanBeConstant(IExpression element, out bool suggestExtract)
        {
            suggestExtract = element.LookupContainingElement<ConstantDecl>() == null;

            // have to be a literal ? CONST = VALUE;
            if (element is Literal literal)
            {
                // suggest extract only non-default primitive literals, NULL or TRUE is fixed
                suggestExtract &=
                    !(literal is NullLiteral) &&
                    !(literal is BoolLiteral);

                //
                return true;
            }

            // const array cannot be created by CreateArray()
            if (element is IArrayExpression array)
            {
                // Nested arrays are skipped so that only the outermost array is offered.
                if (array.Items.Length != 0 && !(array.ContainingElement is IArrayExpression))
                {
                    // try constant array
                    if (IsConstantArray(array))
                    {
                        return true;
                    }
                }
            }

            //
            return false;
        }

        static bool IsConstantArray(IArrayExpression arr)
        {
            if (arr != null)
            {
                foreach (var item in arr.Items)
                {
                    // Default items are skipped; each other item needs a literal index, or none at
                    // all, and a literal or constant-array value.
                    if (item.IsDefault == false)
                    {
                        if (item.Index != null && !(item.Index is Literal)) return false;
                        if (item.Value is IArrayExpression arritem)
                        {
                            if (IsConstantArray(arritem) == false) return false;
                        }
                        else if (!(item.Value is Literal))
                        {
                            return false;
                        }
                    }
                }
            }

            //
            return true;
        }

        /// <summary>
        /// Checks that the elements can be moved out, and picks a constant extract for a suitable
        /// single expression or a function extract otherwise.
        /// </summary>
        static bool IsExtractAvailable(ILangElement context, ReadOnlySpan<ILangElement> elements, out IExtractCodeAction action)
        {
            action = null;
            if (elements.IsEmpty) return false;


            IExpression better;

            if (elements.Length == 1 && SuggestNarrowExpression(elements[0], out better))
            {
                elements = new ILangElement[] { better };
            }
            else if (elements.Length > 1 && elements[elements.Length - 1] is JumpStmt jump_statement &&
                (jump_statement.Type == JumpStmt.Types.Return || jump_statement.Type == JumpStmt.Types.Continue))
            {
                // [child statements..] return <expression>
                elements = elements.Slice(0, elements.Length - 1);
            }

            //
            if (elements.Length != 1 || !(elements[0] is Expression))
            {
                // do not extract empty statement
                if (elements.All(e => e is EmptyStmt))
                {
                    return false;
                }
                else if (!elements.All(e => e is Statement))
                {
                    // selected multiple elements but not statements (at least one element is not a statement)
                    return false;
                }
            }

            // ignore elements, that cannot be extracted
            foreach (var e in elements)
            {
                if (e is TypeRef)        // type ref => not found, skip to outer element
                    return false;

                if (e is SwitchItem)     // switch item must occur in switch context
                    return false;

                // Any return or continue that remains would change meaning if moved into another
                // function.
                if (e is JumpStmt jm && (jm.Type == JumpStmt.Types.Return || jm.Type == JumpStmt.Types.Continue))
                    return false;

                // Nested declarations, declare, use and namespace statements are tied to their
                // position in the file, so they block extraction.
                foreach (var el in e.Elements())
                {
                    if (el is INamedFunctionDeclaration)
                    {
                        return false;
                    }

                    if (el is DeclareStmt)        // converting to / from the strict and unit of functions can result in a fatal error if the [method] has a return [type]
                        return false;

                    if (el is UseStatement)       // use Namespace\Subnamespace\{ClassName, FunctionName, CONST_NAME}; has to stay on the same position
                        return false;

                    if (el is NamespaceDecl)
                        return false;

                    if (el is TypeMemberDecl)
                        return false;

                    if (el is NamedTypeDecl)
                        return false;
                }
            }

            // complex: // { i = 3 + 5; x = 8; ++i; method (3 + 4); }
            if (elements.Length == 1 && elements[0] is IExpression element)
            {
                if (CanBeConstant(element, out var suggestExtract))
                {
                    // Null and boolean literals, and expressions already inside a constant
                    // declaration, give no action at all.
                    action = suggestExtract ? new ExtractConstantCodeAction(element) : null;
                }
                else
                {
                    // expression can only be extracted as function
                    action = new ExtractFunctionCodeAction(context, elements.ToArray());
                }
            }
            else
            {
                // statements can only be extracted as function
                action = new ExtractFunctionCodeAction(context, elements.ToArray());
            }

            //
            return action != null;
        }
    }
}
