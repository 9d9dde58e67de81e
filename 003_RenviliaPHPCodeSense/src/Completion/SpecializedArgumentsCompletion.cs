/*
 * Builds candidate argument expressions for completion from documented type descriptions.
 * GetExpectedArguments parses a type string with ExpectedLiteralFactory, which turns quoted
 * strings, numbers and Class::CONST or Class::PREFIX* pieces into arrays of expressions. It
 * concatenates the arrays of union and intersection members. The AsExpr and
 * WithArgumentsCompletion helpers attach an optional source span, summary, display callback or
 * snippet to such expressions as properties.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.CodeSense.Completion
{
    public static class SpecializedArgumentsCompletion
    {
        /// <summary>Converts given literal to expression with starting summary.</summary>
        public static IExpression AsExpr(this string value, INodeSpan span = null, string summary = null, CompletionListedDelegate displayCallback = null)
        {
            // Synthetic literal with no source location; a span passed in is attached as a
            // property instead.
            var expr = StringLiteral.Create(Span.Invalid, value: value);

            if (span != null)
            {
                expr.SetProperty(span);
            }

            if (string.IsNullOrEmpty(summary) == false)
            {
                expr.SetProperty(summary);
            }

            if (displayCallback != null)
            {
                expr.SetProperty(new CompletionListedDelegate(displayCallback));
            }

            //
            return expr;
        }

        /// <summary>
        /// Attaches completion data to an argument expression; a non-empty snippet is inserted
        /// instead of the expression's code.
        /// </summary>
        public static IExpression WithArgumentsCompletion(IExpression expr, INodeSpan span, string summary, CompletionListedDelegate displayCallback, Renvilia.Text.Snippets.SnippetDefinition snippet)
        {
            if (span != null) expr.Properties.SetProperty(span);
            if (!string.IsNullOrEmpty(summary)) expr.Properties.SetProperty(summary);
            if (displayCallback != null) expr.Properties.SetProperty(displayCallback);
            if (!snippet.IsEmpty) expr.Properties.SetProperty(snippet);
            return expr;
        }

        /// <summary>Converts given literal to expression with starting summary.</summary>
        public static IExpression AsExpr(IHasName node) =>
            AsExpr(value: node.Name, span: node is INodeWithSpan withspan ? withspan.NodeSpan : default, summary: node is IHasSummary hassummary && hassummary.TryGetSummary(out var value) ? value : default);

        /// <summary>
        /// Appends to result and never clears it; an empty description, a failed parse or a null
        /// array adds nothing. Example: `'asc'|'desc'` adds two string literals.
        /// </summary>
        public static void GetExpectedArguments(ref ValueList<IExpression> result, ReadOnlySpan<char> typedesc, INodesCollection tables, NamingContext naming, TypeDecl tdecl, Renvilia.PHP.Nodes.TypeRef.ICallSiteContext binding = null)
        {
            if (typedesc.IsEmpty)
                return;

            //
            if (TypeNameParser.Parse<IExpression[], ExpectedLiteralFactory.Arg>(typedesc, new ExpectedLiteralFactory(), new ExpectedLiteralFactory.Arg { tables = tables, naming = naming, tdecl = tdecl, binding = binding }, out var literalArray) && literalArray != null)
            {
                result.AddRange(literalArray);
            }
        }

        /// <summary>Resolves possible literals specified in doc block type declaration.</summary>
        class ExpectedLiteralFactory : DefaultTypeNameFactory<IExpression[] /*literals*/, ExpectedLiteralFactory.Arg>
        {
            /// <summary>
            /// Carries resolution context into every factory callback: naming resolves class names,
            /// tdecl identifies the enclosing type for self references, and tables is used to look
            /// up classes.
            /// </summary>
            public struct Arg
            {
                public NamingContext naming;
                public TypeDecl tdecl;                
                public Renvilia.PHP.Nodes.TypeRef.ICallSiteContext binding;
                public INodesCollection tables;
            }
            /// <summary>
            /// A null array means a member produced no literals, so it is dropped. For example,
            /// `'a'|Unknown::X` yields only the expression for a, and two null sides give null.
            /// </summary>
            public override IExpression[] Union(Arg arg, IExpression[] left, IExpression[] right)
            {
                if (left == null)
                    return right;
                if (right == null)
                    return left;

                return ArrayUtils.Concat(left, right);
            }

            /// <summary>
            /// Grouping adds nothing; the inner literals pass through unchanged.
            /// </summary>
            public override IExpression[] Enclosed(Arg arg, Span span, IExpression[] element, bool isInParentheses) => element;

            /// <summary>
            /// Both sides of an intersection contribute candidates, the same as a union.
            /// </summary>
            public override IExpression[] Intersection(Arg arg, IExpression[] left, IExpression[] right) => Union(arg, left, right);

            public override IExpression[] Literal(Arg arg, Span span, ReadOnlySpan<char> value)
            {
                if (value.Length != 0)
                {
                    // Quoted literal: the first and last characters are dropped as quotes,
                    // whatever the closing character is.
                    if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"'))
                    {
                        // unescape (\' \" \n)
                        var sb = StringBuilderPool.Allocate();
                        bool isSlash = false;
                        for (var c_i = 1; c_i < value.Length - 1; c_i++)
                        {
                            var c = value[c_i];

                            // A backslash is removed and the character after it is kept as is, so
                            // 'it\'s' gives it's, and \n becomes a plain n rather than a newline.
                            if (isSlash)
                            {
                                isSlash = false;
                            }
                            else
                            {
                                if (c == '\\')
                                {
                                    isSlash = true;
                                    continue;
                                }
                            }

                            sb.Append(c);
                        }

                        //
                        return new IExpression[]
                        {
                            AsExpr(ObjectPoolsExtensions.GetStringAndFree(sb))
                        };
                    }

                    // Numbers try long first, so 42 becomes an integer literal, and 1.5 fails that
                    // parse and becomes a double literal. Text that starts with a digit but parses
                    // as neither falls through to the constant check.
                    if (char.IsNumber(value[0]))
                    {
                        var text = value.ToString();
                        if (long.TryParse(text, out var l))
                        {
                            return new IExpression[] {
                                Renvilia.PHP.Syntax.Ast.Literal.Create(Span.Invalid, value: l)
                            };
                        }
                        else if (double.TryParse(text, out var d))
                        {
                            return new IExpression[]
                            {
                            Renvilia.PHP.Syntax.Ast.Literal.Create(Span.Invalid, value: d)
                            };
                        }
                    }

                    //
                    var dblcolon = value.IndexOf("::".AsSpan(), StringComparison.Ordinal);
                    // Needs a non-empty class part before the `::`; what follows is a constant
                    // name or a prefix ending in `*`.
                    if (dblcolon > 0)
                    {
                        // Constant|Literal <classname> :: <constname> [<*>]
                        var constant = value.Slice(dblcolon + 2 /*::*/);

                        // const class_name
                        var qname = QualifiedName.Parse(value.Slice(0, dblcolon))
                            .Translate(arg.naming)
                            .TranslateReserved(arg.tdecl);

                        // is class of type
                        var classtype = arg.tables?.GetClass(qname);
                        // Only classes found in tables produce constants; with no tables or an
                        // unknown class the literal yields null. When the class is the enclosing
                        // declaration, constants are referenced through self.
                        if (classtype != null)
                        {
                            // const IClassType
                            var tref = (arg.tdecl != null && arg.tdecl.QualifiedName.Equals(qname))
                                ? (TypeRef)new ReservedTypeRef(Span.Invalid, ReservedTypeRef.ReservedType.self)
                                : (TypeRef)new ClassTypeRef(Span.Invalid, qname);

                            var star = constant.IndexOf('*');
                            // Without a star, the named constant is emitted exactly as written.
                            if (star < 0)  // const_name
                            {
                                return new IExpression[]
                                {
                                    new DirectClassConstUse(Span.Invalid, tref, Span.Invalid, constant.ToString())
                                };
                            }
                            else if (classtype is ITypeNodeEx tei) // const_name<*>
                            {
                                // Text before the star is a case-sensitive prefix, and anything
                                // after the star is ignored. For example, Foo::SORT_* lists
                                // SORT_ASC and SORT_DESC when Foo or one of its ancestors declares
                                // them.
                                var prefix = constant.Slice(0, star).ToString();

                                return tei.GetConstants(null, TypeMemberFilter.IncludingInherited)
                                    .Where(cnode => cnode.Name.AsSpan().StartsWith(prefix.AsSpan(), StringComparison.Ordinal))
                                    .Select(cnode => new DirectClassConstUse(Span.Invalid, tref, Span.Invalid, cnode.Name))
                                    .ToArray();
                            }
                        }
                        
                    }
                }

                //
                return null;
            }
        }
    }
}
