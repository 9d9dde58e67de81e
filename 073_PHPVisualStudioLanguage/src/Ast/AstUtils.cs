/*
 * Static helpers over the PHP syntax tree for the editor. GetBody gives the nested statement of
 * loops and conditional statements, and the outline helpers use it as their last fallback when
 * they find the first or last child of a block-like element. IsMultiline decides whether an
 * element's body reaches past one line. The Signature ToString builds a parenthesized parameter
 * list by calling the private FormalParam formatter once per parameter; it can wrap optional
 * parameters in nested square brackets and take a missing type hint from the PHPDoc @param tag.
 * The remaining helpers send a visitor to a LangElement or GlobalCode, recognize auto-global
 * variables, turn $GLOBALS['name'] into a direct variable use, and read error codes.
 */
using System;
using System.Linq;
using System.Text;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;

namespace PHP.VisualStudio.Language.Ast
{
	static class AstUtils
	{
        #region Statements

        /// <summary>
        /// Only foreach, for, while and conditional statements have a body here; a ConditionalStmt
        /// gives its Statement. Every other node gives null, which lets the inner-element lookups
        /// end with null.
        /// </summary>
        internal static Statement GetBody(this AstNode statement)
        {
            if (statement is ForeachStmt) return ((ForeachStmt)statement).Body;
            if (statement is ForStmt) return ((ForStmt)statement).Body;
            if (statement is WhileStmt) return ((WhileStmt)statement).Body;
            if (statement is ConditionalStmt) return ((ConditionalStmt)statement).Statement;
            return null;
        }

        #endregion

        #region Outline

        /// <summary>
        /// For type, method and function declarations the measure starts at the body, so a long
        /// heading on its own does not count; other elements use their whole span. The element
        /// counts as multiline only if both offsets are non-negative and fall on different lines.
        /// </summary>
        internal static bool IsMultiline(this LangElement element, ILineBreaks lineBreaks)
        {
            // Every branch below overwrites both -1 values, so the final non-negative check only
            // rejects negative offsets that come from the spans themselves.
            int start = -1;
            int end = -1;
            if (element is Renvilia.PHP.Syntax.Ast.TypeDecl)
            {
                var td = (Renvilia.PHP.Syntax.Ast.TypeDecl)element;
                start = td.BodySpan.Start;
                end = td.Span.End;
            }
            else if (element is MethodDecl)
            {
                var method = (MethodDecl)element;
                // A method with no body is measured from the end of its heading instead.
                start = (method.Body != null) ? method.Body.Span.Start : method.HeadingSpan.End;
                end = method.Span.End;
            }
            else if (element is FunctionDecl)
            {
                var function = (FunctionDecl)element;
                start = function.Body.Span.Start;
                end = function.Span.End;
            }
            else if (element is TraitsUse)
            {
                var traitsUse = (TraitsUse)element;
                start = traitsUse.Span.Start;
                end = traitsUse.Span.End;
            }
            else
            {
                start = element.Span.Start;
                end = element.Span.End;
            }

            return start >= 0 && end >= 0 && !TextUtils.GetLineFromPosition(lineBreaks, start).Equals(TextUtils.GetLineFromPosition(lineBreaks, end));
        }

        /// <summary>
        /// Checks each container kind in turn and returns its first child, or null when the
        /// container is empty. Loops and conditional statements return their whole body statement
        /// through GetBody.
        /// </summary>
        internal static LangElement GetFirstInnerElement(this LangElement element)
        {
            var ns = element as NamespaceDecl;
            if (ns != null) return ns.Body.Statements.FirstOrDefault();

            var type = element as Renvilia.PHP.Syntax.Ast.TypeDecl;
            if (type != null) return (type.Members.Any()) ? (LangElement)type.Members[0] : null;

            var method = element as MethodDecl;
            if (method != null) return (method.Body == null) ? null : method.Body.Statements.FirstOrDefault();

            var function = element as FunctionDecl;
            if (function != null) return function.Body.Statements.FirstOrDefault();

            var switchStmt = element as SwitchStmt;
            if (switchStmt != null) return switchStmt.SwitchItems.FirstOrDefault();

            var switchItem = element as SwitchItem;
            if (switchItem != null) return switchItem.Statements.FirstOrDefault();

            var tryStmt = element as TryStmt;
            if (tryStmt != null) return tryStmt.Body.Statements.FirstOrDefault();

            var catchItem = element as CatchItem;
            if (catchItem != null) return catchItem.Body.Statements.FirstOrDefault();

            var block = element as BlockStmt;
            if (block != null) return block.Statements.FirstOrDefault();

            var traitsUse = element as TraitsUse;
            if (traitsUse != null) return (traitsUse.TraitAdaptationBlock == null) ? null : traitsUse.TraitAdaptationBlock.Adaptations.FirstOrDefault();

            // Reached only by nodes that matched none of the checks above; the body statement
            // itself stands as the single inner element.
            var body = element.GetBody();
            if (body != null) return body;

            return null;
        }

        /// <summary>
        /// Mirrors GetFirstInnerElement with the last child. For loops and conditional statements
        /// both methods return the same body statement.
        /// </summary>
        internal static LangElement GetLastInnerElement(this LangElement element)
        {
            var ns = element as NamespaceDecl;
            if (ns != null) return ns.Body.Statements.LastOrDefault();

            var type = element as Renvilia.PHP.Syntax.Ast.TypeDecl;
            if (type != null) return type.Members.LastOrDefault();

            var method = element as MethodDecl;
            if (method != null) return (method.Body == null) ? null : method.Body.Statements.LastOrDefault();

            var function = element as FunctionDecl;
            if (function != null) return function.Body.Statements.LastOrDefault();

            var switchStmt = element as SwitchStmt;
            if (switchStmt != null) return switchStmt.SwitchItems.LastOrDefault();

            var switchItem = element as SwitchItem;
            if (switchItem != null) return switchItem.Statements.LastOrDefault();

            var tryStmt = element as TryStmt;
            if (tryStmt != null) return tryStmt.Body.Statements.LastOrDefault();

            var catchItem = element as CatchItem;
            if (catchItem != null) return catchItem.Body.Statements.LastOrDefault();

            var block = element as BlockStmt;
            if (block != null) return block.Statements.LastOrDefault();

            var traitsUse = element as TraitsUse;
            if (traitsUse != null) return (traitsUse.TraitAdaptationBlock == null) ? null : traitsUse.TraitAdaptationBlock.Adaptations.LastOrDefault();

            var body = element.GetBody();
            if (body != null) return body;

            return null;
        }

        #endregion

        /// <summary>
        /// Example with braceOptionalArgs true and parameters $a, $b = 1, $c = 2: $a is written
        /// plain; $b raises optionalArgs to 1 and writes " [, $b = 1"; $c raises it to 2 and writes
        /// " [, $c = 2"; two closing brackets follow. The result is "($a [, $b = 1 [, $c = 2]])".
        /// </summary>
        public static string ToString(this Renvilia.PHP.Syntax.Ast.Signature signature, bool showInitialValue, bool showPhpDocType, bool showTypeHint, bool braceOptionalArgs, Renvilia.PHP.Syntax.NamingContext naming, Renvilia.PHP.Ast.DocBlock.IDocBlock phpdoc)
        {
            var p = signature.FormalParams;
            // A null or empty parameter list prints as "()".
            if (p == null || p.Length == 0)
                return "()";

            var sb = new StringBuilder("(", p.Length * 5);

            int optionalArgs = 0;
            for (int i = 0; i < p.Length; i++)
            {
                var param = p[i];
                if (param == null) continue;
                bool brace = param.Name.Name == "..."; // is unlimited parameter - a correction for FormalParam.ToString()
                if (param.InitValue != null || param.IsVariadic) optionalArgs++;
                if (brace && !braceOptionalArgs) sb.Append(" /*"); // braceOptionalArgs=false is a correction for FormalParam.ToString()

                // Once an optional parameter has been counted, every later parameter also opens
                // its own bracket before its separator.
                if (braceOptionalArgs && optionalArgs != 0)
                {
                    if (i != 0) sb.Append(' ');
                    sb.Append('[');
                }
                // The comma goes after any opening bracket, so optional parts read "[, $x".
                if ((i != 0))
                {
                    sb.Append(", ");
                }

                // phpdoc @param:
                string fallback_type = (showTypeHint && showPhpDocType) ? PHP.VisualStudio.Language.Nodes.Ast.AstHelpers.GetParamTag(phpdoc, p, i)?.GetTypeNameString() : null;

                // formal parameter:
                sb.Append(param.ToString(fallback_type, showTypeHint, showInitialValue, naming));

                if (brace && !braceOptionalArgs)
                    sb.Append("*/ "); // braceOptionalArgs=false is a correction for FormalParam.ToString()
            }

            // Closes one bracket for each counted optional or variadic parameter.
            if (braceOptionalArgs && optionalArgs != 0)
            {
                sb.Append(']', optionalArgs);
            }

            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// Formats one parameter as "type &amp;...$name = value", omitting parts per the flags.
        /// </summary>
        static string ToString(this FormalParam p, string docTypeHint, bool showTypeHint = true, bool showInitialValue = true, NamingContext naming = null)
        {
            ExceptionUtils.ThrowIfNull(p);

            // When nothing but the name would be printed, the name is returned directly, e.g.
            // "$x", and the pooled builder is skipped.
            if (!showTypeHint && !showInitialValue && !p.PassedByRef && !p.IsVariadic)
                return "$" + p.Name.Name.Value;

            // The builder comes from a pool and is handed back by GetStringAndFree at the end, so
            // any early return added after this line must also release it.
            var sb = Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.Allocate();

            // TypeHint or DocTypeHint
            if (showTypeHint) // displaying the typehint
            {
                // The declared type hint wins; the PHPDoc type is used only when TypeHintString
                // gives null.
                var type = PHP.VisualStudio.Utils.TypeHintString(p.TypeHint) ?? docTypeHint;

                if (type != null)    // TypeHint is simple or it is phpdoc type
                {
                    // Shortens the type against the naming context. The trailing space separates
                    // it from the reference or name part.
                    sb.Append(PHP.VisualStudio.Language.Nodes.Helpers.NameHelpers.ShortenNames(type, naming, true, true, true, Renvilia.PHP.ControlFlow.TypeRef.TypeContextExtensions.Create(p), Renvilia.PHP.ControlFlow.TypeRef.TypeRefContext.QualifiedNameToStringType.Short));
                    sb.Append(' ');
                }
            }

            // &
            if (p.PassedByRef)
                sb.Append('&');

            // The parts come in this order: type, '&', '...', '$name', initializer. Example: "int
            // &...$xs".
            if (p.IsVariadic)   // "..." prefix
                sb.Append("...");

            // $a
            sb.Append('$');
            sb.Append(p.Name.Name.Value);

            // = initializer

            string initValue = showInitialValue ? AstHelpers.ToString(p.InitValue) : null;

            // initValue is null either because initial values are hidden or because
            // AstHelpers.ToString gave null for the parameter's InitValue.
            if (initValue != null)
            {
                sb.Append(" = ");
                sb.Append(initValue);
            }

            return Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(sb);
        }

        /// <summary>
        /// Little workaround to support LangElement or GlobalCode.
        /// Visits node using the visitor.
        /// </summary>
        public static void VisitNode(this TreeVisitor visitor, AstNode node)
        {
            // A LangElement goes to VisitElement. Any other node is cast to GlobalCode, so a node
            // that is neither throws InvalidCastException.
            var le = node as LangElement;
            if (le != null)
                visitor.VisitElement(le);
            else
                visitor.VisitGlobalCode((GlobalCode)node);
        }

        /// <summary>
        /// True only for a plain DirectVarUse that is not a member access and whose name is flagged
        /// auto-global. Indirect uses and property accesses give false.
        /// </summary>
        public static bool IsAutoglobalVariable(VarLikeConstructUse varuse) => varuse is DirectVarUse directUse && varuse.IsMemberOf == null && directUse.VarName.IsAutoGlobal;

        /// <summary>
        /// Converts <c>$GLOBALS['varname']</c> expression to <see cref="DirectVarUse"/> named <c>varname</c>.
        /// Returns <c>null</c> if the expression is not of this form.
        /// </summary>
        public static DirectVarUse GlobalArrayItemToDirectVarUse(ItemUse itemuse)
        {
            // Example: $GLOBALS['count'] becomes a DirectVarUse named count that spans the whole
            // item expression. A non-literal index such as $GLOBALS[$k], or an array that is a
            // member access, gives null. The name test is an exact, case-sensitive match on
            // "GLOBALS".
            if (itemuse.Array is DirectVarUse arr && arr.IsMemberOf == null)
            {
                if (arr.VarName.Value == "GLOBALS" && itemuse.Index is StringLiteral arr_key)
                {
                    return DirectVarUse.Create(itemuse.Span, new VariableName(arr_key.Value));
                }
            }

            //
            return null;
        }

        public static string ErrorCode(this CommonError err) => err.ErrorInfo.ErrorCode;

        /// <summary>
        /// Always returns null, so no error carries a help link.
        /// </summary>
        public static string ErrorUrl(this CommonError err) => null;
    }
}
