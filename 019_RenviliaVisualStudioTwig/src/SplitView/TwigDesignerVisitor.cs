/*
 * Renders the PHP syntax tree compiled from a Twig template into designer text, and records which
 * source spans produced which output ranges. Expression visitors run the base traversal first and
 * then store a string result on each node as a property, so a parent can read its children's
 * results. Echo statements join those results and append them to the shared builder. Calls to
 * known filter functions compute a result from their arguments. Include, displayBlock,
 * parent-block and macro calls are resolved to other method bodies and inlined through
 * VisitExternal, which turns off per-node mapping and maps one span covering all the inlined text
 * to the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser;
using Renvilia.Twig.Parser.Compiler;
using Renvilia.VisualStudio.Twig.Analysis;

namespace Renvilia.VisualStudio.Twig.SplitView
{
    /// <summary>
    /// Traverses a Twig AST and builds textual representation, which is also mapped by <see cref="Mapping"/>.
    /// </summary>
    class TwigDesignerVisitor : TreeVisitor
    {
        /// <summary>
        /// Template whose imports and blocks are searched when resolving macro aliases and parent
        /// blocks.
        /// </summary>
        private readonly TwigTemplate _template;
        /// <summary>
        /// Resolves template names to parsed templates for includes, loaded templates and imports.
        /// </summary>
        private readonly TwigFilesContainer _twigfiles;
        /// <summary>
        /// Blocks searched for $this-&gt;displayBlock calls; the constructor falls back to the
        /// template's own blocks when none are given.
        /// </summary>
        private readonly List<MethodDecl> _blocks;

        /// <summary>
        /// Holds the designer text; its current length is the start offset of every span recorded
        /// in the mapping.
        /// </summary>
        private readonly StringBuilder _builder = new StringBuilder();
        /// <summary>
        /// Pairs spans in the compiled source with ranges in the builder's text.
        /// </summary>
        private readonly TwigSpanMapping _mapping = new TwigSpanMapping();

        #region Construction

        public TwigDesignerVisitor(TwigTemplate template, TwigFilesContainer twigfiles, List<MethodDecl> blocksOpt)
        {
            _twigfiles = twigfiles;
            _template = template;
            _blocks = blocksOpt ?? template.Blocks;
        }

        #endregion

        #region Helpers

        private static readonly char[] _newLines = new char[] { '\r', '\n' };

        /// <summary>
        /// Returns the text after the last CR or LF written so far; with no line break,
        /// LastIndexOfAny gives -1 and the whole text is returned.
        /// </summary>
        private string CurrentIndent()
        {
            var s = _builder.ToString();
            var lastnewline = s.LastIndexOfAny(_newLines);
            // For builder text "ab\n  x", lastnewline is 2, so the substring starts at 3 with
            // length 6-2-1=3, giving "  x".
            return s.Substring(lastnewline + 1, s.Length - lastnewline - 1);
        }

        #endregion

        /// <summary>
        /// Rebuilt from the builder on each read, so it reflects everything appended so far.
        /// </summary>
        public string Code => _builder.ToString();

        public TwigSpanMapping Mapping => _mapping;

        #region Filter application functions

        /// <summary>
        /// Identity function, returns the value of the first argument that is not <c>$this->env</c>, or <c>null</c>.
        /// </summary>
        static readonly Func<ActualParam[], string> Identity = o => o.Select(x => x.Expression).SkipWhile(IsThisEnv).FirstOrDefault()?.GetProperty<string>();

        /// <summary>
        /// Matches the expression $this-&gt;env, a member named env on the $this variable, which
        /// Identity skips when it heads the arguments.
        /// </summary>
        static bool IsThisEnv(Expression expr)
        {
            // this.env
            return expr is DirectVarUse direct && direct.IsMemberOf is DirectVarUse typedthis && typedthis.VarName.IsThisVariableName && direct.VarName == EnvVarName;
        }

        /// <summary>
        /// Maps compiled filter function names to functions that build the filter's designer text
        /// from argument results. For example, twig_upper_filter($this-&gt;env, "abc") skips
        /// $this-&gt;env, reads "abc" and yields "ABC" in the current culture. _twig_default_filter
        /// takes the second argument's result, or the third's if the second has none.
        /// </summary>
        readonly Dictionary<string, Func<ActualParam[], string>> _filters = new Dictionary<string, Func<ActualParam[], string>>
        {
            { "twig_upper_filter", o => Identity(o)?.ToUpper() },
            { "twig_lower_filter", o => Identity(o)?.ToLower() },
            { "abs", Identity },
            { "_twig_default_filter", o => GetResult(o, 1) ?? GetResult(o, 2) },
            { "twig_date_format_filter", Identity },
            { "twig_date_modify_filter", Identity },
            { "sprintf", Identity },
            { "twig_replace_filter", Identity },
            { "twig_number_format_filter", Identity },
            { "twig_round", Identity },
            { "twig_urlencode_filter", Identity },
            { "json_encode", Identity },
            { "twig_convert_encoding",  Identity },
            { "twig_title_string_filter", Identity },
            { "twig_capitalize_string_filter", Identity },
            { "strip_tags", Identity },
            { "twig_trim_filter", Identity },
            { "nl2br", Identity },
            { "twig_join_filter", Identity },
            { "twig_split_filter", Identity },
            { "twig_sort_filter", Identity },
            { "twig_array_merge", Identity },
            { "twig_array_batch", Identity },
            { "twig_reverse_filter", Identity },
            { "twig_length_filter", Identity },
            { "twig_slice", Identity },
            { "twig_first", Identity },
            { "twig_last", Identity },            
            { "twig_get_array_keys_filter", Identity },
            
            // Escaper extension
            { "twig_escape_filter", Identity },
            { "raw", Identity }
        };

        #endregion

        #region Lookup

        private TwigTemplate ResolveTemplate(string name)
        {
            return _twigfiles.ResolveTemplate(name);
        }

        /// <summary>
        /// Only a string-literal second argument is resolved; any computed path gives null, so the
        /// include is not inlined.
        /// </summary>
        private TwigTemplate ResolveIncludedTemplate(DirectFcnCall call)
        {
            // twig_include(...)
            if (call.CallSignature.Parameters[1].Expression is StringLiteral path)
            {
                return ResolveTemplate(path.Value);
            }

            return null;
        }

        /// <summary>
        /// Looks up the alias among the template's imports and resolves it only when the imported
        /// path is a string literal; otherwise returns null.
        /// </summary>
        private TwigTemplate ResolveImportedTemplate(string alias)
        {
            if (_template.Imported.TryGetValue(alias, out var path))
            {
                if (path is StringLiteral strLiteral)
                {
                    return ResolveTemplate(strLiteral.Value);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first named macro whose name matches exactly and case-sensitively; a null
        /// template or no match gives null.
        /// </summary>
        private MethodDecl ResolveMacro(TwigTemplate template, string macro)
        {
            return template?.Macros.FirstOrDefault(m => m.Name.HasValue && m.Name.Name.Value.Equals(macro));
        }

        /// <summary>
        /// Same exact-name search over a block list; a null list gives null.
        /// </summary>
        private MethodDecl ResolveBlock(List<MethodDecl> blocks, string block)
        {
            return blocks?.FirstOrDefault(m => m.Name.HasValue && m.Name.Name.Value.Equals(block));
        }

        #endregion

        #region Helpers

        private static readonly VariableName ContextVarName = new VariableName("context");
        private static readonly VariableName EnvVarName = new VariableName("env");
        private static readonly QualifiedName DisplayBlockName = new QualifiedName(new Name("displayBlock"));
        private static readonly QualifiedName LoadTemplate = new QualifiedName(new Name("LoadTemplate"));
        private static readonly QualifiedName Parent = new QualifiedName(new Name("displayParentBlock"));
        /// <summary>
        /// Prefixed to the literal in displayBlock calls, so displayBlock("content") is looked up
        /// as the method "block_content".
        /// </summary>
        private static readonly string _blockPrefix = "block_";

        private static bool IsThis(Expression expr) => (expr is DirectVarUse varUse && varUse.VarName.IsThisVariableName);

        /// <summary>
        /// Succeeds only for a displayBlock call whose first argument is a string literal;
        /// otherwise the name is empty and false is returned.
        /// </summary>
        private static bool TryGetDisplayBlock(DirectFcnCall x, out string name)
        {
            if (x.FullName.Name.QualifiedName == DisplayBlockName)
            {
                if (x.CallSignature.Parameters.Length > 0 && x.CallSignature.Parameters[0].Expression is StringLiteral value)
                {
                    name = _blockPrefix + value.Value;
                    return true;
                }
            }

            name = string.Empty;
            return false;
        }

        /// <summary>
        /// Succeeds only for a LoadTemplate call with a string-literal first argument, whose value
        /// becomes the template name.
        /// </summary>
        private static bool TryGetTemplate(Expression expr, out string templateName)
        {
            if (expr is DirectFcnCall x)
            {
                if (x.FullName.Name.QualifiedName == LoadTemplate)
                {
                    if (x.CallSignature.Parameters.Length > 0 && x.CallSignature.Parameters[0].Expression is StringLiteral value)
                    {
                        templateName = value.Value;
                        return true;
                    }
                }
            }

            templateName = string.Empty;
            return false;
        }

        /// <summary>
        /// Results travel as a string property on each node, which lets parents read them after the
        /// base traversal.
        /// </summary>
        private static void SetResult(IPropertyCollection p, string value)
        {
            p.SetProperty(value);
        }

        private static void SetResult(IPropertyCollection p, IPropertyCollection source)
        {
            p.SetProperty(GetResult(source));
        }

        /// <summary>
        /// Null-safe, so a missing node gives a null result instead of throwing.
        /// </summary>
        private static string GetResult(IPropertyCollection p)
        {
            return p?.GetProperty<string>();
        }

        /// <summary>
        /// An index outside the arguments gives null, which lets _twig_default_filter fall through
        /// to its next candidate.
        /// </summary>
        private static string GetResult(ActualParam[] args, int index)
        {
            if (index < 0 || index >= args.Length)
            {
                return null;
            }

            return args[index].Expression.GetProperty<string>();
        }

        /// <summary>
        /// Appends a text content and records mapping.
        /// </summary>
        public void AppendText(LangElement node, string text)
        {
            // The span starts at the builder's current length, so it must be recorded before the
            // append.
            if (_applyMapping)
            {
                _mapping.AddSpan(node.Span, new Span(_builder.Length, text.Length));
            }

            _builder.Append(text);
        }

        /// <summary>
        /// Cleared by VisitExternal while inlining, because inlined nodes carry spans from another
        /// file.
        /// </summary>
        bool _applyMapping = true;

        #endregion

        #region Visiting

        /// <summary>
        /// Appends text to <see cref="EchoStmt"/>.
        /// </summary>
        public override void VisitEchoStmt(EchoStmt x)
        {
            // Visits the parameters first so their results are set before they are read.
            base.VisitEchoStmt(x);

            var builder = new StringBuilder();

            // A parameter with no result appends nothing, so unresolved expressions leave no gap
            // marker.
            foreach (Expression p in x.Parameters)
            {
                // place results in order they were declared
                builder.Append(GetResult(p));
            }

            // Unescapes quotes, so \"hi\" is output as "hi".
            builder.Replace("\\\"", "\"");

            AppendText(x, builder.ToString());
        }

        /// <summary>
        /// Replaces <c>context['key']</c> arrays with text.
        /// </summary>
        public override void VisitItemUse(ItemUse x)
        {
            base.VisitItemUse(x);

            // Only context['name'] with a literal key becomes "{name}"; other item uses get no
            // result here.
            if (x.Index is StringLiteral str && x.Array is DirectVarUse varUse && varUse.VarName == ContextVarName)
            {
                SetResult(x, "{" + str.Value + "}");
            }
        }

        /// <summary>
        /// Returns <see cref="StringLiteral.Value"/>.
        /// </summary>
        public override void VisitStringLiteral(StringLiteral x)
        {
            SetResult(x, x.Value);
        }

        /// <summary>
        /// Returns <see cref="LongIntLiteral.Value"/>.
        /// </summary>
        public override void VisitLongIntLiteral(LongIntLiteral x)
        {
            SetResult(x, x.Value.ToString());
        }

        /// <summary>
        /// Returns <see cref="DoubleLiteral.Value"/>.
        /// </summary>
        public override void VisitDoubleLiteral(DoubleLiteral x)
        {
            // Invariant culture keeps 1.5 as "1.5" regardless of the user's locale.
            SetResult(x, x.Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Takes value of <see cref="ConditionalEx.TrueExpr"/>.
        /// </summary>
        public override void VisitConditionalEx(ConditionalEx x)
        {
            // Only the true branch's result is kept; the condition and false branch are dropped.
            base.VisitConditionalEx(x);

            SetResult(x, x.TrueExpr);
        }

        /// <summary>
        /// Takes value of <see cref="EncapsedExpression.Expression"/>.
        /// </summary>
        public override void VisitEncapsedExpression(EncapsedExpression x)
        {
            base.VisitEncapsedExpression(x);

            SetResult(x, GetResult(x.Expression));
        }

        /// <summary>
        /// Takes value of <see cref="BinaryEx.LeftExpr"/>.
        /// </summary>
        public override void VisitBinaryEx(BinaryEx x)
        {
            // Only the left operand's result is kept; the right operand is dropped.
            base.VisitBinaryEx(x);

            SetResult(x, x.LeftExpr);
        }

        /// <summary>
        /// Takes value of <see cref="UnaryEx.Expr"/>.
        /// </summary>
        public override void VisitUnaryEx(UnaryEx x)
        {
            base.VisitUnaryEx(x);

            SetResult(x, x.Expr);
        }

        /// <summary>
        /// Requiring two parameters makes the index-1 read in ResolveIncludedTemplate safe.
        /// </summary>
        bool IsInclude(DirectFcnCall call, string name) => name == "twig_include" && call.CallSignature.Parameters.Length >= 2;

        /// <summary>
        /// Adds content of callable for given function.
        /// </summary>
        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            // Arguments are visited first so the filter functions can read their results.
            base.VisitDirectFcnCall(x);

            var name = x.FullName.Name.QualifiedName.ToString();

            // A known filter sets the call's result and stops, so nothing is inlined for it.
            if (_filters.TryGetValue(name, out var callable))
            {
                SetResult(x, callable(x.CallSignature.Parameters));
                return;
            }

            // An include that cannot be resolved falls through and leaves the call without a
            // result.
            if (IsInclude(x, name))
            {
                var included = ResolveIncludedTemplate(x);
                if (included != null)
                {
                    VisitExternal(included.Body, x.Span);
                    return;
                }
            }
            else
            {
                // Applies only when the call is a statement directly in a method body, such as a
                // parent-block call inside a block method.
                if (x.ContainingElement is ExpressionStmt stmt && stmt.ContainingElement is BlockStmt body && body.ContainingElement is MethodDecl method)
                {
                    if (x.FullName.Name.QualifiedName == Parent && x.IsMemberOf != null)
                    {
                        // Looks up the template's block with the enclosing method's name and skips
                        // it when it is that same method, so a block does not inline itself; the
                        // call returns either way.
                        var block = ResolveBlock(_template.Blocks, method.Name.Name.ToString());
                        if (block != null && block != method)
                        {
                            VisitExternal(block.Body, x.Span);
                        }
                        return;
                    }
                }

                // The remaining cases need an object: $this or a loaded template for displayBlock,
                // or an imported alias for macros.
                if (x.IsMemberOf != null)
                {
                    if (TryGetDisplayBlock(x, out string blockname))
                    {
                        MethodDecl block = null;

                        // displayBlock()
                        if (IsThis(x.IsMemberOf))
                        {
                            // Blocks called on $this are searched in the block list passed to the
                            // constructor.
                            block = ResolveBlock(_blocks, blockname);
                        }
                        else if (TryGetTemplate(x.IsMemberOf, out var templateName)) // $this->load()
                        {
                            var otherTemplate = ResolveTemplate(templateName);
                            if (otherTemplate != null)
                            {
                                // Blocks called on a loaded template are searched in that
                                // template's own blocks.
                                block = ResolveBlock(otherTemplate.Blocks, blockname);
                            }
                        }

                        // append block source
                        if (block != null)
                        {
                            VisitExternal(block.Body, x.Span);
                            return;
                        }
                    }
                    else
                    {
                        // recent macro call might be '{macro}' instead
                        var expr = (GetResult(x.IsMemberOf) ?? string.Empty).Trim('{','}');

                        // {macro}.callee OR macro.callee
                        var importedTemplate = ResolveImportedTemplate(expr);

                        // find macro method in the template
                        var member = ResolveMacro(importedTemplate, name);
                        // The object's result has braces trimmed, so "{forms}" from a context item
                        // and "forms" both resolve the import alias; the macro is then matched by
                        // the call's own name.
                        if (member != null)
                        {
                            VisitExternal(member.Body, x.Span);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the parent is a twig_escape_filter call, with the name compared ordinally and
        /// ignoring case.
        /// </summary>
        bool IsParamOfEscape(LangElement x) =>
            x.ContainingElement is DirectFcnCall parent && StringUtils.EqualsOrdinalIgnoreCase(parent.FullName.Name.QualifiedName.Name.Value, "twig_escape_filter");

        /// <summary>
        /// Bodies being inlined, so a template that includes itself is not inlined again.
        /// </summary>
        private readonly HashSet<Statement> _inlining = new HashSet<Statement>();

        /// <summary>
        /// Inlines another body at the current position and maps the whole inlined range to the
        /// call's span.
        /// </summary>
        void VisitExternal(Statement stmt, Span span)
        {
            // Add returns false for a body already being inlined, so a template that includes
            // itself stops after one level; a null body is skipped.
            if (stmt != null && _inlining.Add(stmt))
            {
                // Restoring the saved flag rather than setting true keeps mapping off through
                // nested inlining.
                var applymapping = _applyMapping;
                var startText = _builder.Length;

                // do not apply mapping when visiting external scripts as their spans are in different context
                _applyMapping = false;
                VisitElement(stmt);
                // Removing the body afterwards lets the same body be inlined again by a later call
                // at another position.
                _inlining.Remove(stmt);
                _applyMapping = applymapping;

                // {fieldName} -> external source code; a nested call's span is in the other file
                if (applymapping)
                    _mapping.AddSpan(span, new Span(startText, _builder.Length - startText));
            }
        }
        #endregion
    }
}
