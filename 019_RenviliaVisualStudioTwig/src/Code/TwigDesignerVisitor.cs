/*
 * Turns the syntax tree of a compiled Twig template into preview text, saving a string result on
 * each expression node and appending echo output to a buffer. Each echoed span is recorded against
 * the source span of its node. The visit is post-order: each override calls the base first, so
 * child results exist before the parent combines them. Calls to known filter functions compute
 * results from a lookup table. Include, displayBlock and imported-macro calls find their target
 * through the observer and inline its body with mapping switched off, then record one span for the
 * whole call.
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

namespace Renvilia.VisualStudio.Twig.Code
{
    internal class TwigDesignerVisitor : TreeVisitor
    {
        /// <summary>
        /// Template whose imports resolve macro aliases.
        /// </summary>
        TwigTemplate _template;
        TwigFilesObserver _observer;
        /// <summary>
        /// Blocks searched when displayBlock is called on $this.
        /// </summary>
        List<MethodDecl> _blocks;
        const string _blockPrefix = "block_";

        /// <summary>
        /// Skips leading $this-&gt;env arguments and returns the result of the first remaining
        /// argument, or null. Example: twig_upper_filter($this-&gt;env, $context["name"]) skips
        /// env, reads "{name}", and the upper filter then gives "{NAME}".
        /// </summary>
        static readonly Func<ActualParam[], string> Identity = (o) => GetResult(o.Select(x => x.Expression).SkipWhile(IsThisEnv).FirstOrDefault());
        static readonly VariableName ContextVarName = new VariableName("context");
        static readonly VariableName EnvVarName = new VariableName("env");
        static readonly QualifiedName DisplayBlockName = new QualifiedName(new Name("displayBlock"));
        static readonly QualifiedName LoadTemplate = new QualifiedName(new Name("LoadTemplate"));

        /// <summary>
        /// True only for the shape $this-&gt;env: a DirectVarUse named env whose IsMemberOf is a
        /// DirectVarUse of $this.
        /// </summary>
        static bool IsThisEnv(Expression expr)
        {
            DirectVarUse use = expr as DirectVarUse;
            if (use != null)
            {
                if (use.IsMemberOf is DirectVarUse)
                {
                    if (((DirectVarUse)use.IsMemberOf).VarName.IsThisVariableName)
                        return use.VarName == EnvVarName;
                }
            }

            return false;
        }

        /// <summary>
        /// Results are kept as a string-typed property on the node, so each node holds at most one
        /// result and a later SetResult overwrites it.
        /// </summary>
        static void SetResult(IPropertyCollection p, string value)
        {
            p.SetProperty<string>(value);
        }

        static void SetResult(IPropertyCollection p, IPropertyCollection source)
        {
            p.SetProperty<string>(GetResult(source));
        }

        /// <summary>
        /// Gives null for a null node or a node that never received a result.
        /// </summary>
        static string GetResult(IPropertyCollection p)
        {
            if (p == null)
                return null;

            return p.GetProperty<string>();
        }

        /// <summary>
        /// An out-of-range index gives null instead of throwing, so filter lambdas can probe
        /// optional arguments.
        /// </summary>
        static string GetResult(ActualParam[] args, int index)
        {
            if (index < 0 || index >= args.Length)
                return null;

            return args[index].Expression.GetProperty<string>();
        }

        public void AppendText(LangElement node, string text)
        {
            // Must run before Append, because the output range starts at the current buffer
            // length.
            if (_applyMapping)
            {
                _mapping.AddSpan(node.Span, new Span(_builder.Length, text.Length));
            }

            _builder.Append(text);
        }

        StringBuilder _builder = new StringBuilder();
        public string Code
        {
            get { return _builder.ToString(); }
        }

        TwigSpanMapping _mapping = new TwigSpanMapping();
        public TwigSpanMapping Mapping
        {
            get { return _mapping; }
        }
        /// <summary>
        /// Cleared while an external body is inlined, so spans from other blocks or files do not
        /// enter the mapping.
        /// </summary>
        bool _applyMapping = true;

        /// <summary>
        /// Maps a PHP function name to a function that computes the call's preview text from its
        /// arguments. Entries mapped to Identity pass the subject argument through unchanged. The
        /// default filter takes the second argument's result and falls back to the third when that
        /// has none.
        /// </summary>
        Dictionary<string, Func<ActualParam[], string>> _filters = new Dictionary<string, Func<ActualParam[], string>>()
        {
            { "twig_upper_filter", (o) => Identity(o)?.ToUpper() },
            { "twig_lower_filter", (o) => Identity(o)?.ToLower() },
            { "abs", Identity },
            { "_twig_default_filter", (o) => GetResult(o, 1) ?? GetResult(o, 2) },
            { "twig_date_format_filter", Identity },
            { "twig_date_modify_filter", Identity },
            { "sprintf", Identity },
            { "twig_replace_filter", Identity },
            { "twig_number_format_filter", Identity },
            { "twig_round", Identity },
            { "twig_urlencode_filter", Identity },
            { "json_encode", Identity },
            { "twig_convert_encoding", Identity },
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
            { "twig_escape_filter", Identity },
            { "raw", Identity },
        };

        public TwigDesignerVisitor(TwigTemplate template, TwigFilesObserver observer, List<MethodDecl> blocksOpt)
        {
            _observer = observer;
            _template = template;
            // A null blocksOpt falls back to the template's own blocks.
            _blocks = blocksOpt ?? template.Blocks;
        }

        public override void VisitEchoStmt(EchoStmt x)
        {
            // Visits the parameters first so their results are available to the join below.
            base.VisitEchoStmt(x);
            // Parameters without a result are joined as empty text. Escaped quotes (\") are turned
            // back into plain quotes.
            var text = string.Join(string.Empty, x.Parameters.Select(GetResult)).Replace("\\\"", "\"");
            AppendText(x, text);
        }

        public override void VisitItemUse(ItemUse x)
        {
            base.VisitItemUse(x);

            // Only $context["x"] with a string-literal index gets a result. Any other item access
            // leaves the node without one.
            var str = x.Index as StringLiteral;
            if (str != null)
            {
                var array = x.Array as DirectVarUse;
                if (array != null && array.VarName == ContextVarName)
                    SetResult(x, string.Format("{{{0}}}", str.Value));
            }
        }

        public override void VisitStringLiteral(StringLiteral x)
        {
            SetResult(x, x.Value);
        }

        public override void VisitLongIntLiteral(LongIntLiteral x)
        {
            SetResult(x, x.Value.ToString());
        }

        public override void VisitDoubleLiteral(DoubleLiteral x)
        {
            // Invariant culture keeps 1.5 as "1.5" whatever the machine locale is.
            SetResult(x, x.Value.ToString(CultureInfo.InvariantCulture));
        }

        public override void VisitConditionalEx(ConditionalEx x)
        {
            base.VisitConditionalEx(x);
            // A conditional shows its true branch only.
            SetResult(x, x.TrueExpr);
        }

        public override void VisitEncapsedExpression(EncapsedExpression x)
        {
            base.VisitEncapsedExpression(x);
            SetResult(x, GetResult(x.Expression));
        }

        public override void VisitBinaryEx(BinaryEx x)
        {
            base.VisitBinaryEx(x);
            // A binary expression shows its left operand only, and the right one is dropped.
            SetResult(x, x.LeftExpr);
        }

        public override void VisitUnaryEx(UnaryEx x)
        {
            base.VisitUnaryEx(x);
            SetResult(x, x.Expr);
        }

        bool IsInclude(DirectFcnCall call, string name)
        {
            // At least two parameters are needed because the template name is read from index 1.
            return name == "twig_include" && call.CallSignature.Parameters.Length >= 2;
        }

        TwigTemplate ResolveTemplate(string name)
        {
            return _observer.ResolveTemplate(name);
        }

        TwigTemplate ResolveIncludedTemplate(DirectFcnCall call)
        {
            // Only a string-literal name can be resolved. A computed name yields null, and nothing
            // is inlined.
            var name = call.CallSignature.Parameters[1].Expression as StringLiteral;
            if (name == null)
                return null;

            return ResolveTemplate(name.Value);
        }

        TwigTemplate ResolveImportedTemplate(string alias)
        {
            Expression expr;
            StringLiteral name;
            // The alias must be registered in the template's imports with a string-literal value.
            // Otherwise the result is null.
            if (!_template.Imported.TryGetValue(alias, out expr) || (name = expr as StringLiteral) == null)
                return null;

            return ResolveTemplate(name.Value);
        }

        MethodDecl ResolveMacro(TwigTemplate template, string macro)
        {
            if (template == null)
                return null;

            // Returns the first macro whose name matches exactly, case-sensitively. Nameless
            // macros are skipped.
            return template.Macros.FirstOrDefault(m => m.Name.HasValue && m.Name.Name.Value.Equals(macro));
        }

        MethodDecl ResolveBlock(List<MethodDecl> blocks, string block)
        {
            if (blocks == null)
                return null;

            // Same lookup as for macros, over a block list. A null list gives null.
            return blocks.FirstOrDefault(m => m.Name.HasValue && m.Name.Name.Value.Equals(block));
        }

        static bool IsThis(Expression expr)
        {
            DirectVarUse use = expr as DirectVarUse;

            if (use != null)
                return use.VarName.IsThisVariableName;

            return false;
        }

        static bool TryGetDisplayBlock(DirectFcnCall x, out string name)
        {
            if (x.FullName.Name.QualifiedName == DisplayBlockName && x.CallSignature.Parameters.Length != 0)
            {
                StringLiteral lit = x.CallSignature.Parameters[0].Expression as StringLiteral;

                if (lit != null)
                {
                    // Adds the prefix so displayBlock("content") looks up the method
                    // "block_content".
                    name = _blockPrefix + lit.Value;
                    return true;
                }
            }
            name = string.Empty;
            return false;
        }

        static bool TryGetTemplate(Expression expr, out string templateName)
        {
            var call = expr as DirectFcnCall;

            if (call != null)
            {
                // The receiver must be a LoadTemplate("name") call with a literal first argument.
                // Only then is the template name known.
                if (call.FullName.Name.QualifiedName == LoadTemplate && call.CallSignature.Parameters.Length != 0)
                {
                    StringLiteral lit = call.CallSignature.Parameters[0].Expression as StringLiteral;

                    if (lit != null)
                    {
                        templateName = lit.Value;
                        return true;
                    }
                }
            }
            templateName = string.Empty;
            return false;
        }

        /// <summary>
        /// Statements currently being inlined. Inlining a body again while it is still open, such
        /// as a template that includes itself, stops here instead of recursing forever.
        /// </summary>
        HashSet<Statement> _inlining = new HashSet<Statement>();

        void VisitExternal(Statement stmt, Span span)
        {
            if (!_inlining.Add(stmt))
                return;
            bool oldMapping = _applyMapping;
            int start = _builder.Length;
            _applyMapping = false;
            VisitElement(stmt);
            // The statement is removed once it is done, so the same body can still be inlined
            // again later at another call site.
            _inlining.Remove(stmt);
            _applyMapping = oldMapping;
            if (oldMapping)
                _mapping.AddSpan(span, new Span(start, _builder.Length - start));
        }

        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            // Arguments are visited first, so filter lambdas can read their results.
            base.VisitDirectFcnCall(x);

            var qname = x.FullName.Name.QualifiedName.ToString();
            Func<ActualParam[], string> filter;

            // Checks run in this order: the filter table, then twig_include, then member calls for
            // displayBlock or macros.
            if (_filters.TryGetValue(qname, out filter))
            {
                SetResult(x, filter(x.CallSignature.Parameters));
            }
            else if (IsInclude(x, qname))
            {
                var resolved = ResolveIncludedTemplate(x);
                if (resolved != null)
                    VisitExternal(resolved.Body, x.Span);
            }
            else if (x.IsMemberOf != null)
            {
                string blockName;

                if (TryGetDisplayBlock(x, out blockName))
                {
                    MethodDecl decl = null;

                    // displayBlock on $this searches the blocks given to the constructor. On
                    // LoadTemplate(...) it searches that template's own blocks.
                    if (IsThis(x.IsMemberOf))
                    {
                        decl = ResolveBlock(_blocks, blockName);
                    }
                    else
                    {
                        string templateName;

                        if (TryGetTemplate(x.IsMemberOf, out templateName))
                        {
                            var template = ResolveTemplate(templateName);
                            if (template != null)
                                decl = ResolveBlock(template.Blocks, blockName);
                        }
                    }

                    if (decl != null)
                        VisitExternal(decl.Body, x.Span);
                }

                else
                {
                    // The receiver's result looks like "{forms}" (from $context["forms"]).
                    // Trimming the braces gives the import alias, and the called function name is
                    // taken as the macro name.
                    var aliasText = (GetResult(x.IsMemberOf) ?? string.Empty).Trim(new[] { '{', '}' });
                    var resolved = ResolveImportedTemplate(aliasText);
                    var decl = ResolveMacro(resolved, qname);

                    if (decl != null)
                        VisitExternal(decl.Body, x.Span);
                }
            }
        }

        static readonly char[] _newLines = new[] { '\r', '\n' };

        bool IsParamOfEscape(LangElement x)
        {
            // True when x is a direct argument of a call named twig_escape_filter, compared
            // without regard to case.
            if (x.ContainingElement is ActualParam && x.ContainingElement.ContainingElement is DirectFcnCall)
                return ((DirectFcnCall)x.ContainingElement.ContainingElement).FullName.Name.QualifiedName.Name.Value.EqualsOrdinalIgnoreCase("twig_escape_filter");

            return false;
        }

        string CurrentIndent()
        {
            // Returns the text after the last CR or LF in the output, or the whole output if there
            // is none. Example: "a\n  " gives "  ".
            string current = _builder.ToString();
            int pos = current.LastIndexOfAny(_newLines);
            return current.Substring(pos + 1, current.Length - pos - 1);
        }
    }
}
