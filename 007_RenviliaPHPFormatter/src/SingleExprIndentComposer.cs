/*
 * Computes and prints the indentation for a whitespace run that falls on a later line of a
 * multi-line expression or statement header. IndentExprLine takes the token, the header span and
 * the whitespace position. It gets a base level from DetermineIndentExpressionLevel, which walks
 * the scopes in Context.Scope and adds a level for each indent-bearing construct that starts on a
 * new line. It then lowers that level when the token opens or closes a construct (brackets,
 * parentheses, keywords) or when the position lies inside a match, a property hook or a trait
 * adaptation block. The result is printed through WS.
 */
using System;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Formats the expression lines.
    /// </summary>
    class SingleExprIndentComposer : ExprIndentComposer
    {
        private IFormatSettings _settings;

        public SingleExprIndentComposer(IFormattingComposer composer, Visitor.ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws)
            : base(composer, context, settings, ws)
        {
            _settings = settings;
        }

        /// <summary>
        /// Determine the correct level of indent.
        /// </summary>
        private int DetermineIndentExpressionLevel(int firstLine)
        {
            // prevNode is the scope from the previous iteration; it lets links of one access chain
            // be counted once and detects a block directly followed by a lambda.
            IAstNode prevNode = null;
            var currentLine = 0;
            // previousLine starts at -1, which is not a line, so the first counted scope adds a
            // level; level starts at 1 and loses one at the end when the last counted line is the
            // header's first line.
            var previousLine = -1;
            var level = 1;
            // priorLine holds the start line of the last member of a newly entered access chain,
            // and nodesAccessChain marks that this line must still be counted after the scope's
            // own line.
            var priorLine = -1;
            bool isFirstScope = true;
            bool nodesAccessChain = false;

            foreach (var scope in Context.Scope)
            {
                // Is it the beginning of a lambda function?
                if (prevNode is BlockStmt && scope is LambdaFunctionExpr && !(scope is ArrowFunctionExpr))
                {
                    // A non-arrow lambda whose body block was the previous scope ends the walk, so
                    // no further scopes add to the level of lines inside that body.
                    break;
                }

                if (scope is Visitor.DummyInsideBlockStmt dummyStmt && dummyStmt.OriginalBlock is AnonymousTypeDecl)
                {
                    // The walk also stops at the body of an anonymous class, so its members are
                    // not indented by the expression that contains it.
                    break;
                }

                // unwrappedScope is set when the scope belongs to an access chain; a non-null
                // value makes the scope count even if it is none of the listed kinds.
                scope.IsMemberOf(out var unwrappedScope);
                if (scope is ArrayEx || scope is MatchEx || scope is FunctionCall || scope is NewEx ||
                    scope is EncapsedExpression.ParenthesisExpression || unwrappedScope != null ||
                    scope is Visitor.DummyInsideArrayValueWithIndex || scope is AttributeGroup)
                {
                    if (scope == null)
                    {
                        throw new InvalidOperationException(nameof(scope));
                    }

                    var start = ((ITreeNode)scope).Span.Start;

                    // Consecutive links of the same access chain are counted once: a scope whose
                    // chain is the node just visited is skipped, unless no scope has been counted
                    // yet.
                    if (unwrappedScope == prevNode && !isFirstScope)
                    {
                        prevNode = scope;
                        continue;
                    }

                    isFirstScope = false;

                    // Entering a different chain records the line where its last member starts, so
                    // that it can be counted as a second step below.
                    if (unwrappedScope != null && unwrappedScope != prevNode)
                    {
                        var lastUnwrappedNode = unwrappedScope.GetLastMemberOf();
                        priorLine = GetLineFromPosition(lastUnwrappedNode.Span.Start);
                        nodesAccessChain = true;
                    }

                    // function call indentation - decide its indentation based on its name where the call starts, not on parenthesis
                    if (scope is FunctionCall call)
                    {
                        start = call.NameSpan.Start;
                    } else if (scope is DirectVarUse directVarUse)
                    {
                        start = directVarUse.NameSpan.Start;
                    }

                    currentLine = GetLineFromPosition(start);
                    // Earlier siblings that end on this line pull the line back to where they
                    // start, so several constructs sharing a line add one level, not one each.
                    UpdateCurrentLineBasedOnPreviousSiblings(ref currentLine, scope);

                    if (previousLine != currentLine)
                    {
                        level++;
                        previousLine = currentLine;
                    }

                    if (nodesAccessChain)
                    {
                        // For a newly entered chain the line of its last member is compared as
                        // well, so a chain split over lines can add a second level; the flag is
                        // then cleared so this happens once per chain.
                        currentLine = priorLine;

                        if (previousLine != currentLine)
                        {
                            level++;
                            previousLine = currentLine;
                        }
                        nodesAccessChain = false;
                    }
                }

                prevNode = scope;
            }

            // Only the last counted line is compared: if it is the header's first line, that step
            // adds no real indent, so one level is removed.
            if (currentLine == firstLine)
            {
                level--;
            }

            return level;
        }

        /// <summary>
        /// Updates the line based on the node which is on the same line beacuse it we don't want to overcreate the indent.
        /// </summary>
        private void UpdateCurrentLineBasedOnPreviousSiblings(ref int currentLine, IAstNode scope)
        {
            ILangElement previousNode = scope is LangElement node ? node.GetPreviousSibling() : null;

            while (previousNode != null)
            {
                var line = GetLineFromPosition(previousNode.Span.End);
                if (line == currentLine)
                {
                    currentLine = GetLineFromPosition(previousNode.Span.Start);
                }

                previousNode = previousNode is LangElement previousElement ? previousElement.GetPreviousSibling() : null;
            }
        }

        /// <summary>
        /// Indents the specified line with expression indent.
        /// </summary>
        /// <param name="token">The token whose line should be indented.</param>
        /// <param name="header">The span of the statement/expression.</param>
        /// <param name="position">The start position of the whitespace.</param>
        protected override void IndentExprLine(Tokens token, Span header, Span position)
        {
            if (position.Start == header.Start)
            {
                // if we're indenting expression on the same line as where expression starts, we don't want to indent it
                return;
            }

            // Only whitespace on a later line than the header start gets an indent; on the
            // header's first line nothing is printed.
            var firstLine = GetLineFromPosition(header.Start);
            var line = GetLineFromPosition(position.Start);

            if (firstLine != line)
            {
                var level = DetermineIndentExpressionLevel(firstLine);

                // The level is clamped to at least 1 before the adjustments below. Each of them
                // can take one away, so the final level may reach 0 or less, and then nothing is
                // printed.
                level = Math.Max(1, level);

                // Any one of these checks lowers the level once, however many hold. A line that
                // starts with a bracket, parenthesis or keyword bounding an array, call, unset,
                // isset, empty, member use, new, parenthesized expression, item access, attribute,
                // anonymous class or header, or with ';', lines up with the construct rather than
                // its contents. Whitespace outside an enclosing array or call span does the same.
                if (IsExprBounds(token) || IsFunctionBounds(token, position) || IsCallLikeBounds<UnsetStmt>(token, position) ||
                    IsCallLikeBounds<IssetEx>(token, position) || IsCallLikeBounds<EmptyEx>(token, position) || IsMemberUseBounds(token, position) ||
                    IsConstructorCallBounds(token, position) || IsParenthesisBounds(token) || IsArrayItemBounds(token) ||
                    IsInAttributesBounds(token) || IsAnonymousTypeBound(token) || IsCommentBeforeArray(token, position) ||
                    IsCommentBeforeCall(token, position) || IsHeaderBounds(token, position) || (token == (Tokens)';'))
                {
                    level--;
                }

                // Match arms, property hooks and trait adaptation blocks each remove one more
                // level, independently, so a line inside two of them loses two.
                if (Context.IsIn<MatchEx>())
                {
                    level--;
                }

                if (Context.IsIn<PropertyHookDecl>())
                {
                    level--;
                }

                if (Context.IsIn<TraitsUse>(tu => tu.TraitAdaptationBlock != null))
                {
                    level--;
                }

                if (level > 0)
                {
                    PrintIndent(WS.GetIndentationString(level));
                }
            }
        }

        private bool IsLambdaBounds(Tokens token)
        {
            return Context.IsIn<LambdaFunctionExpr>() && (token == (Tokens)'{' || token == (Tokens)'}');
        }

        private bool IsMatchBounds(Tokens token)
        {
            return Context.IsIn<MatchEx>() && (token == Tokens.T_MATCH || token == (Tokens)'{' || token == (Tokens)'}');
        }

        private bool IsExprBounds(Tokens token)
        {
            // Inside an array, only the array keyword, either square bracket and ')' count as its
            // bounds.
            return Context.IsIn<ArrayEx>() && (token == Tokens.T_ARRAY || token == (Tokens)']' || token == (Tokens)'[' || token == (Tokens)')');
        }

        private bool IsParenthesisBounds(Tokens token)
        {
            return Context.IsIn<EncapsedExpression.ParenthesisExpression>() && (token == (Tokens)'(' || token == (Tokens)')');
        }

        private bool IsHeaderBounds(Tokens token, Span position)
        {
            // Parentheses and the use and immutable keywords count as bounds only inside a
            // statement header or a function or method declaration header.
            return (Context.IsInStmntHeader(position, out var _)
                || Context.IsInFunctionDeclHeader(out var _)
                || Context.IsInMethodDeclHeader(out var _)) && (token == (Tokens)'(' || token == (Tokens)')' || token == Tokens.T_USE || token == Tokens.T_IMMUTABLE);
        }

        private bool IsAnonymousTypeBound(Tokens token)
        {
            return Context.IsInAnonymousType(out var _) && (token == (Tokens)'{' || token == (Tokens)'}');
        }

        private bool IsConstructorCallBounds(Tokens token, Span position) => Context.IsIn<NewEx>() && (token == (Tokens)'(' || token == (Tokens)')' || token == Tokens.T_CLASS);

        private bool IsInAttributesBounds(Tokens token)
        {
            return Context.IsInAttributeGroup(out var _) && (token == Tokens.T_ATTRIBUTE || token == (Tokens)'(' || token == (Tokens)')' || token == (Tokens)']'
                || token == (Tokens)'[');
        }

        private bool IsCallLikeBounds<T>(Tokens token, Span position) where T : LangElement
        {
            if (Context.IsIn<T>())
            {
                var context = Context.Get<T>();
                var expression = Context.Get<Expression>();

                // Global Const Use node's span is not accurate
                if (expression is GlobalConstUse)
                {
                    return false;
                }

                // Whitespace inside one of the construct's variables is content, not a bound, so
                // it keeps the full level.
                if (context.GetVarList().AnyContains(position))
                {
                    return false;
                }

                if (token == (Tokens)'(' || token == (Tokens)')' || token == Tokens.T_EMPTY ||
                    token == Tokens.T_UNSET || token == Tokens.T_ARRAY ||
                    token == Tokens.T_LIST || token == Tokens.T_ISSET)
                {
                    if (context != null)
                    {
                        if (expression != null)
                        {
                            // For a bounding token, the answer is whether the nearest enclosing
                            // expression covers the construct; with no enclosing expression it is
                            // true.
                            return expression.Span.Contains(context.Span);
                        }
                        return true;
                    }

                    return false;
                }
            }

            return false;
        }

        private bool IsUnsetBounds(Tokens token, Span position)
        {
            if (Context.IsIn<UnsetStmt>() || Context.IsIn<IssetEx>())
            {
                var context = Context.Get<UnsetStmt>();
                var expression = Context.Get<Expression>();

                // Global Const Use node's span is not accurate
                if (expression is GlobalConstUse)
                {
                    return false;
                }

                if (context.VarList.Any(p => p.Span.Contains(position)))
                {
                    return false;
                }

                if (token == (Tokens)'(' || token == (Tokens)')' || token == Tokens.T_EMPTY ||
                    token == Tokens.T_UNSET || token == Tokens.T_ARRAY ||
                    token == Tokens.T_LIST || token == Tokens.T_ISSET)
                {
                    if (context != null)
                    {
                        if (expression != null)
                        {
                            return expression.Span.Contains(context.Span);
                        }
                        return true;
                    }

                    return false;
                }
            }

            return false;
        }

        private bool IsFunctionBounds(Tokens token, Span position)
        {
            if (Context.IsIn<FunctionCall>())
            {
                var context = Context.Get<FunctionCall>();
                var expression = Context.Get<Expression>();

                // A call that is a chained member of the enclosing expression counts as a bound
                // for any token, before the argument and token checks.
                if (context.IsChainedMemberOf(expression))
                {
                    return true;
                }

                // Global Const Use node's span is not accurate
                if (expression is GlobalConstUse)
                {
                    return false;
                }

                // Whitespace inside an argument keeps the full level.
                if (context.CallSignature.Parameters.Any(p => p.Span.Contains(position)))
                {
                    return false;
                }

                if (token == (Tokens)'(' || token == (Tokens)')' || token == Tokens.T_EMPTY ||
                    token == Tokens.T_UNSET || token == Tokens.T_ARRAY ||
                    token == Tokens.T_LIST || token == Tokens.T_ISSET)
                {
                    if (context != null)
                    {
                        if (expression != null)
                        {
                            return expression.Span.Contains(context.Span);
                        }
                        return true;
                    }

                    return false;
                }
            }
            return false;
        }

        private bool IsArrayItemBounds(Tokens token)
        {
            if (Context.IsIn<ItemUse>())
            {
                var context = Context.Get<ItemUse>();
                var expression = Context.Get<Expression>();

                // An item access that is a chained member of the enclosing expression counts as a
                // bound for any token.
                if (context.IsChainedMemberOf(expression))
                {
                    return true;
                }

                // Global Const Use node's span is not accurate
                if (expression is GlobalConstUse)
                {
                    return false;
                }

                // Only list and the square brackets bound an item access.
                if (token == Tokens.T_LIST || token == (Tokens)']' || token == (Tokens)'[')
                {
                    if (context != null)
                    {
                        if (expression != null)
                        {
                            return expression.Span.Contains(context.Span);
                        }
                        return true;
                    }

                    return false;
                }
            }

            return false;
        }

        private bool IsMemberUseBounds(Tokens token, Span position)
        {
            if (Context.IsIn<VarLikeConstructUse>(out var expression))
            {
                // Inside a new expression within a type declaration header, this check gives
                // false.
                if (!(Context.IsIn<NewEx>() && Context.IsInTypeDeclHeader(out var _)))
                {
                    // A var-like construct that is a call or new expression gives false here;
                    // IndentExprLine tests those through IsFunctionBounds and
                    // IsConstructorCallBounds.
                    if (expression is FunctionCall || expression is NewEx)
                    {
                        return false;
                    }
                    // Anywhere inside a member use, every token counts as a bound.
                    if (Context.IsInMemberUse(out var _))
                    {
                        return true;
                    }
                    var expr = Context.Get<Expression>();
                    if (expr is GlobalConstUse)
                    {
                        return false;
                    }
                    else if (token == (Tokens)'(' || token == (Tokens)')' || token == Tokens.T_EMPTY ||
                        token == Tokens.T_UNSET || token == Tokens.T_ARRAY ||
                        token == Tokens.T_ISSET)
                    {
                        if (expression != null)
                        {
                            if (expr != null)
                            {
                                var exprSpan = expr.Span;
                                // For a bounding token, the result is whether the enclosing
                                // expression covers the var-like construct; with no enclosing
                                // expression it is true.
                                return exprSpan.Contains(expression.Span);
                            }
                            return true;
                        }
                        return false;
                    }

                }
            }
            return false;
        }

        private bool IsCommentBeforeArray(Tokens token, Span position)
        {
            // Whitespace outside the enclosing array's span, such as before it, counts as a bound
            // whatever the token is; inside the span it does not.
            var expr = Context.Get<ArrayEx>();
            if (expr != null)
            {
                return !expr.Span.IntersectsWith(position);
            }

            return false;
        }

        private bool IsCommentBeforeCall(Tokens token, Span position)
        {
            var callNode = Context.Get<LangElement>(node => node is FunctionCall || node is NewEx);
            if (callNode != null)
            {
                // For a function call only the span from GetFunctionCallRPart is tested, so
                // whitespace outside that part counts as a bound; a new expression is tested with
                // its whole span.
                var callSpan = callNode is FunctionCall callExpression ? callExpression.GetFunctionCallRPart() : callNode.Span;
                return !callSpan.IntersectsWith(position);
            }
            return false;
        }
    }
}
