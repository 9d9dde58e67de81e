/*
 * Static helpers that answer formatting questions about where a node sits, by walking the ancestor
 * chain held in an ITreeContext's Scope, following member-access chains, or measuring spans and
 * line numbers. The context checks look for the first matching scope entry or the element returned
 * by context.Get, and each reports through a bool plus an out Span or node. The span helpers
 * compute lengths and ranges used for alignment. Several helpers build on each other:
 * IsInStmntHeader chains the per-statement header checks, and IsChainedMemberOf, GetLastMemberOf
 * and IsInMemberUse all rely on IsMemberOf.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    //Extensions made for the dependencies of this project. May be worthy to extend at some other source
    internal static class TreeContextExtensions
    {
        /// <summary>
        /// Returns true only when both the context and its Scope are non-null.
        /// </summary>
        static bool VerifyContext(ITreeContext context)
        {
            return context != null && context.Scope != null;
        }

        /// <summary>
        /// True if the element is in not inside strings, methods, class declaration etc. Typically used to calculate down the need for spaces/new lines.
        /// </summary>
        /// <param name="context">Hold the current AST scope.</param>
        /// <returns>True if not inside strings, methods, class declaration etc.</returns>
        public static bool IsInGlobalCode(this ITreeContext context, Span span)
        {
            VerifyContext(context);
            // Scope entries are examined in the order Scope yields them, up to the first
            // GlobalCode entry, which ends the walk with a true result.
            foreach (var iast in context.Scope)
            {
                if (iast is GlobalCode)
                    break;

                var stmnt = iast as Statement;
                if (stmnt != null)
                {
                    //multi line native statement can be safely inlined. 
                    if (span.IsValid)
                    {
                        // With a valid span, a statement is skipped only if its own span is valid
                        // and does not overlap the given span. With an invalid span, the first
                        // statement found gives false.
                        if (stmnt.Span.IsValid && !span.IntersectsWith(stmnt.Span))
                            continue;
                    }
                    
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Test if current context is in an encapsed expression.
        /// The check may not be accurate with occurencies like function call. 
        /// There may be possibility to call a function whit a string variable whose return will be initialized by a "LabelAssertions"-method. 
        /// There will be false results for methods that are written in the parser and return an EncapsedExpression.
        /// </summary>
        /// <param name="context">Hold the current AST scope.</param>
        /// <returns>True if inside an encapsed expression.</returns>
        public static bool IsInEncapsedExpression(this ITreeContext context)
        {
            VerifyContext(context);
            foreach (var item in context.Scope)
            {
                // Any EncapsedExpression anywhere in the scope counts, however far up it sits.
                if ((item is EncapsedExpression))
                    return true;
            }

            return false;
        }

        public static bool IsInSingleLineExpression(this ITreeContext context)
        {
            VerifyContext(context);
            foreach (var item in context.Scope)
            {
                if (item is IExpression || item is UseStatement || item is PropertyDecl)
                {
                    var span = ((ITreeNode)item).Span;

                    return (span.IsValid && TextUtils.GetLineFromPosition(context.LineBreaks, span.Start) == TextUtils.GetLineFromPosition(context.LineBreaks, span.End));
                }
            }

            return false;
        }

        /// <summary>
        /// Test if current context is in an heredoc.
        /// </summary>
        /// <param name="context">Holds the current AST scope.</param>
        /// <returns>True if current context is in an heredoc.</returns>
        public static bool IsInHeredoc(this ITreeContext context, out EncapsedExpression.StringEncapsedExpression expr)
        {
            VerifyContext(context);
            // The heredoc case is told apart from other encapsed strings only by its opening token
            // being T_START_HEREDOC.
            expr = context.Get<EncapsedExpression.StringEncapsedExpression>();
            return expr != null && expr.OpenToken == Tokens.T_START_HEREDOC;
        }

        public static bool IsInHeredoc(this ITreeContext context)
        {
            EncapsedExpression.StringEncapsedExpression expr;
            return context.IsInHeredoc(out expr);
        }

        /// <summary>
        /// Test if current context is in an alternative syntax.
        /// </summary>
        /// <param name="context">Hold the current AST scope.</param>
        /// <returns>True if current context is in an alternative syntax.</returns>
        public static bool IsInColonBlock(this ITreeContext context)
        {
            VerifyContext(context);
            // A null result from Get is handled by IsColonBlock, because its `as` cast turns null
            // into false.
            return context.Get<Statement>().IsColonBlock();
        }

        /// <summary>
        /// Tests if this <see cref="LangElement"/> is in an alternative syntax.
        /// </summary>
        /// <param name="element">This element.</param>
        /// <returns>True if element is in an alternative syntax.</returns>
        public static bool IsColonBlock(this LangElement element)
        {
            var t = element as BlockStmt;
            // Alternative syntax such as `if (...):` is detected by the block's opening token
            // being a colon rather than a brace.
            return t != null && t.OpeningToken == Tokens.T_COLON;
        }

        public static bool IsMultiline(this ILangElement le, ITreeContext context)
        {
            return le.Span.IsMultiline(context);
        }

        public static bool IsMultiline(this Span span, ITreeContext context)
        {
            if (!span.IsValid)
                return false;
            var line1 = context.GetLineFromPosition(span.Start);
            var line2 = context.GetLineFromPosition(span.End);
            return line1 != line2;
        }

        public static int GetLineFromPosition(this ITreeContext context, int position)
        {
            if (position < 0)
                return 0;
            if (position > context.LineBreaks.TextLength)
                return context.LineBreaks.Count + 1;

            int line, column;
            TextUtils.GetLineColumnFromPosition(context.LineBreaks, position, out line, out column);
            return line;
        }

        public static bool IsArrayInitilizerElement(this IAstNode node, out ArrayEx arr)
        {
            var ct = node as LangElement;
            if (ct != null)
            {
                // True only when the direct containing element is an array; deeper nesting is not
                // searched.
                var e = ct.ContainingElement as ArrayEx;
                if (e != null)
                {
                    arr = e;
                    return true;
                }
            }

            arr = null;
            return false;
        }

        public static bool IsChainedMemberOf(this VarLikeConstructUse vlcu, LangElement element)
        {
            if (vlcu != null && element != null)
            {
                LangElement current = vlcu;
                // Follows the member-of chain step by step until IsMemberOf yields null. For
                // `$a->b()->c`, starting at `c` visits the `b()` call and then `$a`, comparing
                // each by reference to the target element.
                while (current.IsMemberOf(out current))
                {
                    if (current == element)
                        return true;
                }
            }

            return false;
        }

        public static IReadOnlyList<IExpression> GetVarList(this LangElement el)
        {
            if (el is UnsetStmt unset)
            {
                return unset.VarList;
            }
            if (el is IssetEx isset)
            {
                // Isset's list is copied into an array so that it fits the IReadOnlyList return
                // type.
                return System.Linq.Enumerable.ToArray(isset.VarList);
            }
            if (el is EmptyEx empty)
            {
                return new[] { empty.Expression };
            }

            // An element that is not unset, isset or empty yields a shared empty list rather than
            // null.
            return Syntax.EmptyArray<Expression>.Instance;
        }

        public static LangElement GetLastMemberOf(this LangElement node)
        {
            var tmp = node;
            var memberOf = node;
            // Walks to the innermost target of the chain. For `$a->b()->c` the result is `$a`, and
            // a node that is not a member use returns itself.
            while (memberOf.IsMemberOf(out memberOf))
            {
                tmp = memberOf;
            }

            return tmp;
        }

        public static ILangElement GetPreviousSibling(this LangElement node)
        {
            if(node.ContainingElement != null)
            {
                if(node.ContainingElement is LangElement container)
                {
                    ILangElement previous = null;
                    // Returns null when the node is the first child, has no LangElement container,
                    // or is not found among the container's children.
                    foreach(var child in container.Children())
                    {
                        if (child == node)
                            return previous;
                        previous = child;
                    }
                }
            }

            return null;
        }

        public static bool IsInLambdaFunctionHeader(this ITreeContext context)
        {
            VerifyContext(context);
            var lam = context.Get<LambdaFunctionExpr>();
            // True only when a lambda is present and the element the context places right after it
            // is the declaration header placeholder.
            return lam != null && context.GetElementAfter(lam) is DummyDeclHeader;
        }

        /// <summary>
        /// Counts the number of blocks the current context is in
        /// </summary>
        /// <param name="context">Context to look into</param>
        /// <returns>Number of blocks the current context is in</returns>
        public static int ContextLevel(this ITreeContext context)
        {
            VerifyContext(context);
            // Counts only block wrappers that carry an original block, so wrappers without one do
            // not add a level.
            return context.Scope.Count(n => n is DummyInsideBlockStmt inside && inside.OriginalBlock != null);
        }

        /// <summary>
        /// Tests whether the context is inside a closure or an arrow function.
        /// </summary>
        public static bool IsInLambda(this ITreeContext context, out Span position)
        {
            VerifyContext(context);
            var lam = context.Get<LambdaFunctionExpr>();
            position = lam != null ? lam.Span : Span.Invalid;
            return position.IsValid;
        }

        public static bool IsInAnonymousType(this ITreeContext context, out Span position)
        {
            VerifyContext(context);
            var newEx = context.Get<NewEx>();
            position = newEx?.ClassNameRef is AnonymousTypeRef ? newEx.Span : Span.Invalid;
            return position.IsValid;
        }

        public static bool IsInStmt<T>(this ITreeContext context, out Span position) where T : LangElement
        {
            VerifyContext(context);
            // Is not inside of a closure?
            IAstNode tmp = null;
            // Returns the span of the first T found before either boundary. A non-arrow closure
            // reached straight after a block stops the search, because its body is separate. Arrow
            // functions do not stop it. An anonymous class body also stops it.
            foreach (var item in context.Scope)
            {
                //lambdas are on its own and can be whatever
                if (tmp is BlockStmt && item is LambdaFunctionExpr le && !(le is ArrowFunctionExpr))
                    break;

                // Can not be done as ExecUnit(.. & Block(..
                if (item is DummyInsideBlockStmt inside)
                {
                    if (inside?.OriginalBlock is AnonymousTypeDecl)
                        break;
                }

                if (item is T)
                {
                    position = ((LangElement)item).Span;
                    return position.IsValid;
                }

                tmp = item;
            }

            position = Span.Invalid;
            return false;
        }

        public static bool IsInMemberUse(this ITreeContext context, out VarLikeConstructUse lastItemUse)
        {
            VerifyContext(context);
            lastItemUse = null;
            IAstNode tmp = null;
            // The first scope item seeds the chain. Each later item continues it only if its
            // member-of target is the previous item, and the chain stops at the first break.
            // Returns true once at least one VarLikeConstructUse has extended it.
            foreach (var item in context.Scope)
            {
                if (tmp != null)
                {
                    if (item.IsMemberOf(out var innerMemberOf) && tmp == innerMemberOf)
                    {
                        tmp = item;
                        lastItemUse = item as VarLikeConstructUse;
                    }
                    else
                        return lastItemUse != null;
                }
                else
                    tmp = item;
            }

            return lastItemUse != null;
        }

        public static bool IsMemberOf(this IAstNode node, out LangElement memberOf)
        {
            memberOf = null;
            // Target precedence: a static target type first, then an indirect call's name
            // expression, then an item use's array, and otherwise the construct's own IsMemberOf.
            if (node is VarLikeConstructUse vcu)
            {
                if (vcu.HasTargetType(out var targetType))
                {
                    memberOf = targetType;
                }
                else if (vcu is IndirectFcnCall ifc)
                {
                    memberOf = ifc.NameExpr;
                }
                else if (vcu is ItemUse iu)
                {
                    memberOf = iu.Array;
                }
                else
                {
                    memberOf = vcu.IsMemberOf;
                }
            }

            return memberOf != null;
        }

        public static bool HasTargetType(this VarLikeConstructUse vlcu, out TypeRef targetType)
        {
            targetType = null;
            // Only static method calls, static field uses, class constant uses and pseudo-class
            // constant uses have a target type. A null argument fails every cast and returns
            // false.
            var smc = vlcu as StaticMtdCall;
            if (smc != null)
            {
                targetType = smc.TargetType;
            }
            var sfu = vlcu as StaticFieldUse;
            if (sfu != null)
            {
                targetType = sfu.TargetType;
            }

            var cntu = (Expression)vlcu as ClassConstUse;
            if (cntu != null)
            {
                targetType = cntu.TargetType;
            }

            var pccu = (Expression)vlcu as PseudoClassConstUse;
            if (pccu != null)
            {
                targetType = pccu.TargetType;
            }

            return targetType != null;
        }

        public static bool IsInAttributeGroup(this ITreeContext context, out Span span)
        {
            VerifyContext(context);
            var tmp = context.Get<AttributeGroup>();
            var s = tmp == null ? Span.Invalid : tmp.Span;
            span = s;
            return s.IsValid;
        }

        public static bool IsInForHeader(this ITreeContext context, out Span header)
        {
            VerifyContext(context);
            var tmp = context.Get<Statement>() as ForStmt;
            var h = tmp == null ? Span.Invalid : tmp.ConditionSpan;
            header = h;
            return h.IsValid;
        }

        public static bool IsInWhileHeader(this ITreeContext context, out Span header)
        {
            VerifyContext(context);
            var tmp = context.Get<Statement>() as WhileStmt;
            var h = tmp == null ? Span.Invalid : tmp.ParenthesesSpan;
            header = h;
            return h.IsValid;
        }

        public static bool IsInForeachHeader(this ITreeContext context, out Span header)
        {
            VerifyContext(context);
            // The header runs from the foreach start to the body start, or to the statement end
            // when there is no body.
            if (context.Get<Statement>() is ForeachStmt fes)
            {
                header = Span.FromBounds(fes.Span.Start, fes.Body?.Span.Start ?? fes.Span.End);
                return header.IsValid;
            }
            header = Span.Invalid;
            return false;
        }

        public static bool IsInConditionHeader(this ITreeContext context, Span position, out Span headerSpan)
        {
            VerifyContext(context);
            if (context.Get<Statement>() is IfStmt ifs)
            {
                foreach (var condition in ifs.Conditions)
                {
                    // Only the condition whose parentheses contain the position counts, so a
                    // position inside an `if` body gives false.
                    if (condition.ParenthesesSpan.Contains(position))
                    {
                        headerSpan = condition.ParenthesesSpan;
                        return headerSpan.IsValid;
                    }
                }
            }

            headerSpan = Span.Invalid;
            return false;
        }

        public static bool IsInSwitchHeader(this ITreeContext context, out Span header)
        {
            VerifyContext(context);
            var tmp = context.Get<Statement>() as SwitchStmt;
            var h = tmp == null ? Span.Invalid : tmp.ParenthesesSpan;
            header = h;
            return h.IsValid;
        }

        public static bool IsInCatchHeader(this ITreeContext context, Span position, out Span header)
        {
            VerifyContext(context);
            if (context.Get<Statement>() is TryStmt ts)
            {
                // Each catch header ends at the variable name, or at the caught type when the
                // catch declares no variable.
                var ci = System.Linq.Enumerable.FirstOrDefault(ts.Catches, c => Span.FromBounds(c.Span.Start, c.Variable?.NameSpan.End ?? c.TargetType.Span.End).Contains(position));
                if (ci != null)
                {
                    header = Span.FromBounds(ci.Span.Start, ci.Variable?.NameSpan.End ?? ci.TargetType.Span.End);
                    return header.IsValid;
                }
            }
            header = Span.Invalid;
            return false;
        }

        public static bool IsInStmntHeader(this ITreeContext context, Span position, out Span header)
        {
            VerifyContext(context);
            // The checks run in this order and stop at the first success, so its header is the one
            // returned. When all of them fail, the header comes from the last check, which is
            // Span.Invalid.
            return context.IsInForHeader(out header) ||
                context.IsInWhileHeader(out header) ||
                context.IsInConditionHeader(position, out header) ||
                context.IsInForeachHeader(out header) ||
                context.IsInSwitchHeader(out header) ||
                context.IsInCatchHeader(position, out header);
        }

        public static Span GetFunctionCallRPart(this FunctionCall fc)
        {
            // The span runs from the name start to the call end. For example, a name starting at
            // 10 with the call ending at 25 gives Span(10, 15).
            return new Span(fc.NameSpan.Start, fc.Span.End - fc.NameSpan.Start);
        }

        public static Span GetFullLValueSpan(this AssignEx assign)
        {
            return Span.FromBounds(assign.Span.Start, assign.LValue?.Span.End ?? 0);
        }

        public static Span GetFullLValueSpan(this ConstantDecl constDecl)
        {
            return Span.FromBounds(constDecl.Span.Start, constDecl.NameSpan.End);
        }

        public static Span GetFullLValueSpan(this EnumCaseDecl enumcDecl)
        {
            return Span.FromBounds(enumcDecl.Span.Start, enumcDecl.Name.Span.End);
        }

        public static Span GetFullLValueSpan(this FieldDecl fieldDecl)
        {
            return Span.FromBounds(fieldDecl.Span.Start, fieldDecl.NameSpan.End);
        }

        public static Span GetFieldModifierSpan(this FieldDecl fieldDecl, ISourceTokenProvider sourceTokenProvider)
        {
            var modifiersLength = 0;
            // Every whitespace token counts as a single character, whatever its real length. So
            // `public    static ` before the name measures 6+1+6+1 = 14. The resulting span is
            // anchored at the container's start.
            var cSpan = Span.FromBounds(fieldDecl.ContainingElement.Span.Start, fieldDecl.NameSpan.Start);
            var tokens = sourceTokenProvider.GetTokens(cSpan);
            foreach (var s in tokens)
            {
                if (s.Token.IsWhitespace())
                    modifiersLength++;
                else
                    modifiersLength += s.Span.Length;
            }
            return SpanUtils.SafeSpan(fieldDecl.ContainingElement.Span.Start, modifiersLength);
        }

        public static int GetFullLValueLength(this MatchArm matchArm, ITreeContext context)
        {
            if (matchArm.IsDefault)
            {
                // A default arm is measured as the keyword's length.
                return "default".Length;
            }
            var newSpan = Span.Invalid;
            // Conditions are merged from last to first, and only those starting on the same line
            // as the merged span are kept. For example, with `1, 2` on one line and `3` on the
            // next, only `3` is measured.
            for (int i = matchArm.ConditionList.Length - 1; i >= 0; i--)
            {
                var item = matchArm.ConditionList[i];
                if (newSpan.IsValid)
                {
                    if (TextUtils.GetLineFromPosition(context.LineBreaks, item.Span.Start) != TextUtils.GetLineFromPosition(context.LineBreaks, newSpan.Start))
                        continue;
                }

                newSpan = SpanUtils.SafeCombineSpan(item.Span, newSpan);
            }

            return newSpan.Length;
        }

        public static int GetOperatorLength(this AssignEx assign)
        {
            // Measures the text of the token that the assignment's operation maps to.
            return assign.Operation.GetOperationToken().GetTokenText().Length;
        }
    }
}
