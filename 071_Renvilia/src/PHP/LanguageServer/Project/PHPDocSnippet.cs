using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.Text;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// Represents an Visual Studio snippet that could be expanded into the PHP doc.
    /// </summary>
    internal class PHPDocSnippet
    {
        /// <summary>
        /// Span of line where the caret is located.
        /// </summary>
        private readonly Text.Span _lineSpan;

        /// <summary>
        /// Line breaks of the original text, used to turn offsets into lines and columns and to
        /// turn the caret line into a range.
        /// </summary>
        private readonly Text.ILineBreaks _lines;

        private readonly Renvilia.PHP.Nodes.Project.IFileInfo _file;

        private readonly DeclarationResolver _resolver;

        /// <summary>
        /// Only TryCreateSnippet constructs instances, and only after the resolver has found a
        /// declaration, so _resolver.Result is non-null when GetSnippetTextEdit runs.
        /// </summary>
        private PHPDocSnippet(Text.Span lineSpan, Text.ILineBreaks lines, Renvilia.PHP.Nodes.Project.IFileInfo file, DeclarationResolver resolver)
        {
            _lineSpan = lineSpan;
            _lines = lines;
            _file = file;
            _resolver = resolver;
        }

        public static PHPDocSnippet TryCreateSnippet(Renvilia.PHP.Nodes.Project.IFileInfo file, Renvilia.PHP.Text.ILineBreaks lines, TokensBuffer tokens, Renvilia.LanguageServer.Protocol.Position position)
        {
            // do not analyse syntax before editing
            Text.Span lineSpan = Text.TextUtils.GetLineSpan(lines, position.Line);

            string line = tokens.GetText(lineSpan);

            // test whether test proceeds with '/**' and the there is nothing more until caret offset
            if (position.Character < 3 || position.Character > line.Length ||
                !line.Substring(0, position.Character).EndsWith("/**") ||
                line.Any(char.IsLetterOrDigit))
            {
                return null;
            }

            // remove current line from document
            var removedLine = tokens.GetText(new Text.Span(0, lineSpan.Start)) + tokens.GetText(Text.Span.FromBounds(lineSpan.End, lines.TextLength));

            // parse the removed source
            var doc = new AstSourceUnit(new TextSource(removedLine), file.FileName, tokens.LanguageFeatures);
            // The parse works on the text with the caret line cut out. Text after that line shifts
            // left by the line's length, so whatever followed the line now begins at
            // lineSpan.Start, which is what lets the resolver match it against the original line
            // span.
            if (!WorkspaceProject.ParseUnit(doc, file.Project as IProjectContainer, removedLine, 0, tokens.LanguageFeatures, false, out var _))
            {
                return null;
            }

            // find the declatation or global expression at given line
            var resolver = new DeclarationResolver(lineSpan);
            // Result stays null unless some declaration in the shortened text starts inside
            // lineSpan.
            resolver.VisitGlobalCode(doc.Ast);

            if (resolver.Result == null)
            {
                return null;
            }

            return new PHPDocSnippet(lineSpan, lines, file, resolver);
        }

        /// <summary>
        /// Represents a literal within the .snippet file.
        /// </summary>
        internal sealed class SnippetLiteral
        {
            const string Template = "<Literal><ID>{0}</ID><Default>{1}</Default><ToolTip>{2}</ToolTip></Literal>";

            public string ID { get; set; }

            public string Tooltip { get; set; }

            public string Default { get; set; }

            public SnippetLiteral(string id, string @default, string tooltip)
            {
                ID = id;
                Default = @default;
                Tooltip = tooltip;
            }

            /// <summary>
            /// Formats the literal as an XML Literal element, placing ID, Default and Tooltip into
            /// the template's three placeholders in that order.
            /// </summary>
            public override string ToString()
            {
                return string.Format(Template, ID, Default, Tooltip);
            }
        }

        /// <summary>
        /// Helper class that efficiently builds the source code of .snippet file.
        /// </summary>
        internal sealed class SnippetContent
        {
            /// <summary>
            /// Line separator written between output lines; Indent swaps each Environment.NewLine
            /// in the built text for it.
            /// </summary>
            private readonly string _newline;

            /// <summary>
            /// Prefix put before every output line, taken from the declaration's own line.
            /// </summary>
            private string _indent;

            public string Indentation { get { return _indent; } set { _indent = value; } }

            const string Template = @"<?xml version=""1.0"" encoding=""utf-8"" ?>
<CodeSnippets  xmlns=""http://schemas.microsoft.com/VisualStudio/2005/CodeSnippet""><CodeSnippet Format=""1.0.0"">
		<Header>
            <Author>RENVILIA</Author>
			<SnippetTypes><SnippetType>Expansion</SnippetType></SnippetTypes>
		</Header>
		<Snippet>
			<Declarations>{0}</Declarations>
			<Code Language=""php""><![CDATA[{1}$selected$$end$]]></Code>
		</Snippet>
	</CodeSnippet>
</CodeSnippets>";

            /// <summary>
            /// Keyed by literal ID; each $ID$ marker in _content is replaced by that literal's
            /// default or placeholder when text is produced.
            /// </summary>
            Dictionary<string, SnippetLiteral> _literals = new Dictionary<string, SnippetLiteral>();
            StringBuilder _content = new StringBuilder(128);

            public SnippetContent(string newline)
            {
                _newline = newline;
            }

            private string Indent(string text)
            {
                return _indent + text
                    .Replace(Environment.NewLine, _newline + _indent)
                    .TrimEnd();
            }

            /// <summary>
            /// Produces the form used in the text edit: each literal becomes a numbered placeholder
            /// ${n:default}, a doubled dollar becomes an escaped \$, and $0 marks the final caret.
            /// When nothing was built, it returns an empty string with no $0.
            /// </summary>
            public string GetVsCodeSnippet()
            {
                if (_content.Length == 0)
                    return string.Empty;

                string summaryPlace = null;

                var text = new StringBuilder(_content.ToString());

                // assign literals
                int counter = 0;
                foreach (var literal in this._literals.Values)
                {
                    string def;
                    // The summary default is wrapped in a &#...#& marker so it can be found again
                    // after escaping and indentation; the marker is stripped afterwards, leaving
                    // the plain default inside its placeholder.
                    if (literal.ID == "summary")
                    {
                        // "/***/" is a block comments, doc comments are not supported
                        def = "&#" + literal.Default + "#&";
                        summaryPlace = def;
                    }
                    else
                    {
                        def = literal.Default;
                    }

                    // Numbers follow the order in which the dictionary enumerates literals,
                    // starting at 1. For foo($a) with no hint, " * $summary$" and " * @param $_a$
                    // $$a" become " * ${1:&#Summary of foo#&}" and " * @param ${2:mixed} $$a" when
                    // summary comes first. The counter advances even if $ID$ is absent from the
                    // text.
                    text.Replace("$" + literal.ID + "$", "${" + (++counter) + ":" + def + "}");
                }

                // Runs after literal substitution, so the $$ before a parameter name turns into
                // \$a, a literal dollar in snippet syntax, rather than starting a placeholder.
                string snippet = Indent(text.ToString().Replace("$$", "\\$"));

                if (summaryPlace != null)
                {
                    // Searches the already indented text; if the marker is not found, the snippet
                    // keeps it as is.
                    var summarypos = snippet.IndexOf(summaryPlace);
                    if (summarypos >= 0)
                    {
                        // Drops the two-character marker at each end, so "&#Summary of foo#&"
                        // yields "Summary of foo".
                        var summary = summaryPlace.Substring(2, summaryPlace.Length - 4);
                        snippet = snippet.Remove(summarypos) + summary + snippet.Substring(summarypos + summaryPlace.Length);
                    }
                }

                return snippet + "$0";   // caret position at the end
            }

            public override string ToString()
            {
                // Discards the summary span and returns only the text.
                return GetText(out var _);
            }

            /// <summary>
            /// Applies the same substitution as GetVsCodeSnippet, but with plain defaults instead
            /// of placeholders and $$ collapsed to a single $, so the result is the final doc text.
            /// summarySpan stays Span.Invalid when nothing was built or no summary marker is found.
            /// </summary>
            public string GetText(out Text.Span summarySpan)
            {
                summarySpan = Text.Span.Invalid;

                if (_content.Length == 0)
                    return string.Empty;

                string summaryPlace = null;

                var text = new StringBuilder(_content.ToString());

                // assign literals
                foreach (var literal in this._literals.Values)
                {
                    string def;
                    if (literal.ID == "summary")
                    {
                        // "/***/" is a block comments, doc comments are not supported
                        def = "&#" + literal.Default + "#&";
                        summaryPlace = def;
                    }
                    else
                    {
                        def = literal.Default;
                    }

                    text.Replace("$" + literal.ID + "$", def);
                }

                string txt = Indent(text.ToString().Replace("$$", "$"));

                if (summaryPlace != null)
                {
                    var summarypos = txt.IndexOf(summaryPlace);
                    if (summarypos >= 0)
                    {
                        var summary = summaryPlace.Substring(2, summaryPlace.Length - 4);
                        txt = txt.Remove(summarypos) + summary + txt.Substring(summarypos + summaryPlace.Length);

                        // The offset is taken in the indented text after the marker is removed, so
                        // it points at the first character of the summary itself, past the first
                        // line and the indent.
                        summarySpan = new Span(summarypos, summary.Length);
                    }
                }

                return txt;
            }

            /// <summary>
            /// A later literal with the same ID replaces the earlier one; a null literal or a null
            /// or empty ID throws.
            /// </summary>
            public void AddLiteral(SnippetLiteral literal)
            {
                if (literal == null) throw new ArgumentNullException(nameof(literal));
                if (string.IsNullOrEmpty(literal.ID)) throw new ArgumentException();

                _literals[literal.ID] = literal;
            }

            /// <summary>
            /// Callers append raw lines here, writing $ID$ for a literal and $$ for a literal
            /// dollar sign.
            /// </summary>
            public StringBuilder Builder { get { return this._content; } }
        }

        static void BuildPHPDoc(SnippetContent snippet, IRoutine routine, IProjectContainer project, List<Expression> returnExpressions, List<ThrowStmt> throwStatements)
        {
            Signature signature = routine.Signature;

            snippet.Builder.AppendLine("/**");
            snippet.Builder.AppendLine(" * $summary$");
            snippet.AddLiteral(new SnippetLiteral("summary", "Summary of " + routine.Name, null));

            // params
            foreach (var param in signature.FormalParams)
            {
                // system type, eg "string", "int"
                string hint = (param.TypeHint?.ToString()).ShortenName(routine.NamingCtx);
                // For example, int ...$ids gives "int[]", an untyped variadic gives "array", and
                // any other untyped parameter gives "mixed".
                if (hint != null)
                {
                    if (param.IsVariadic) hint += "[]";
                }
                else
                {
                    hint = param.IsVariadic ? "array" : "mixed";
                }

                // For a parameter named ids this writes " * @param $_ids$ $$ids", where $_ids$
                // becomes the type literal and $$ becomes the dollar before the name.
                snippet.Builder.AppendLine(string.Format(" * @param $_{0}$ $${0}", param.Name.Name.Value));
                snippet.AddLiteral(new SnippetLiteral("_" + param.Name.Name.Value, hint, "Parameter type hint."));
            }

            // throws
            if (throwStatements != null)
            {
                // A set lists a class thrown in several places only once. A throw whose expression
                // is not a new expression, or whose class has no qualified name, is left out.
                var types = new HashSet<QualifiedName>();

                foreach (var tstmt in throwStatements)
                {
                    if (tstmt.Expression is NewEx nex)
                    {
                        var qname = nex.ClassNameRef.QualifiedName;
                        if (qname != null)
                        {
                            types.Add(qname.Value);
                        }
                    }
                }

                foreach (var t in types)
                {
                    snippet.Builder.AppendLine(string.Format(" * @throws " + t.ToShortString(routine.NamingCtx) + " "));
                }
            }

            // return
            if (returnExpressions != null)
            {
                var locals = project?.Analysis.EnsureRoutineAnalysed(routine);
                // A list holding only nulls means every return was bare, which gives "void".
                // Otherwise the type comes from routine analysis, or is "mixed" when there is no
                // project or no analysis result.
                string resulttype = returnExpressions.All(x => x == null) ? "void" : ((locals != null) ? ToPHPDocTypeName(locals.TypeRefContext, locals.ReturnType, routine.NamingCtx) : "mixed");

                snippet.Builder.AppendLine(" * @return $returnType$");
                snippet.AddLiteral(new SnippetLiteral("returnType", resulttype, "Function return type."));
            }

            snippet.Builder.AppendLine(" */");
        }

        /// <summary>
        /// Renders the type mask through the analysis context, then shortens class names against
        /// the routine's naming context.
        /// </summary>
        static string ToPHPDocTypeName(Renvilia.PHP.ControlFlow.TypeRef.TypeRefContext ctx, Nodes.TypeRef.TypeRefMask mask, NamingContext naming)
        {
            return ctx.ToString(mask, true).ShortenNames(naming);
        }

        /// <summary>
        /// Gets textedit for replacing current line with a snippet.
        /// </summary>
        /// <param name="tokens">Tokenizer buffer.</param>
        /// <returns>Text edit.</returns>
        public TextEdit GetSnippetTextEdit(TokensBuffer tokens)
        {
            // Fields and class constants take their position from the containing element, whose
            // span covers the whole declaration statement; the switch below still works on the
            // field or constant itself.
            var decl = _resolver.Result;
            if (decl is FieldDecl) decl = decl.ContainingElement;
            if (decl is ClassConstantDecl) decl = decl.ContainingElement;

            // get indentation if needed
            int startOffset = decl.Span.Start;
            // The declaration's start gives the line and column from which the indentation string
            // for every generated line is obtained.
            _lines.GetLineColumnFromPosition(startOffset, out var startLine, out var startColumn);

            var indentation = SpanUtils.GetLineIndentationString(tokens, this._lines, startLine, startColumn);

            var snippet = new SnippetContent(Environment.NewLine) { Indentation = indentation };

            // populate doc
            switch (_resolver.Result)
            {
                case FunctionDecl func:
                    {
                        // Wraps the declaration so BuildPHPDoc can read its signature, name and
                        // naming context.
                        var routine = RoutineFactory.CreateRoutine(func);

                        BuildPHPDoc(snippet, routine, _file.Project as IProjectContainer, _resolver.ReturnExpressions, _resolver.ThrowStmts);

                        break;
                    }

                // A method needs its enclosing type to build the routine; the resolver sets
                // TypeDeclCtx when it descends through a type to reach the method.
                case MethodDecl method when _resolver.TypeDeclCtx != null:
                    {
                        var routine = RoutineFactory.CreateRoutine(method, _resolver.TypeDeclCtx);

                        BuildPHPDoc(snippet, routine, _file.Project as IProjectContainer, _resolver.ReturnExpressions, _resolver.ThrowStmts);

                        break;
                    }

                case TypeDecl type:
                    {
                        snippet.Builder.AppendLine("/**");
                        snippet.Builder.AppendLine(" * $summary$");
                        snippet.AddLiteral(new SnippetLiteral("summary", "Summary of " + type.Name.Name.Value, null));
                        snippet.Builder.AppendLine(" */");

                        break;
                    }

                case ConstantDecl constant:
                    {
                        snippet.Builder.AppendLine("/**");
                        snippet.Builder.AppendLine(" * $summary$");
                        snippet.AddLiteral(new SnippetLiteral("summary", "Summary of " + constant.Name.Name.Value, null));
                        snippet.Builder.AppendLine(" */");

                        break;
                    }

                // A define(...) call found by the resolver; no name is read from it, so the
                // summary default is plain.
                case LangElement _ when SpanUtils.IsDefineCall(_resolver.Result):
                    {
                        snippet.Builder.AppendLine("/**");
                        snippet.Builder.AppendLine(" * $summary$");
                        snippet.AddLiteral(new SnippetLiteral("summary", "Summary", null));
                        snippet.Builder.AppendLine(" */");

                        break;
                    }

                case FieldDecl fld:
                    {
                        snippet.Builder.AppendLine("/**");
                        snippet.Builder.AppendLine(" * $summary$");
                        // Only the summary and the type are placeholders; the type defaults to
                        // "mixed" because no analysis is run for fields.
                        snippet.AddLiteral(new SnippetLiteral("summary", "Summary of $" + fld.Name.Value, null));
                        snippet.Builder.AppendLine(" * @var $fldType$");
                        snippet.AddLiteral(new SnippetLiteral("fldType", "mixed", null));
                        snippet.Builder.AppendLine(" */");

                        break;
                    }

                case NamespaceDecl ns:
                    {
                        snippet.Builder.AppendLine("/**");
                        snippet.Builder.AppendLine(" * $summary$");
                        snippet.AddLiteral(new SnippetLiteral("summary", "Summary of namespace " + ns.QualifiedName.QualifiedName.NamespacePhpName, null));
                        snippet.Builder.AppendLine(" */");

                        break;
                    }
            }

            // returns text edit replacing current line with a snippet containing PHP Doc
            return new TextEdit(
                SpanUtils.ToRange(this._lineSpan, _lines), // text on current line will be replace with a snippet
                snippet.GetVsCodeSnippet() + Environment.NewLine);
        }

        #region DeclarationResolver (Visitor)

        /// <summary>
        /// Finds a parsed structure on given position.
        /// </summary>
        class DeclarationResolver : TreeVisitor
        {
            /// <summary>
            /// Contains line span where the caret is.
            /// </summary>
            private readonly Text.Span _linespan;

            /// <summary>Whether the visitor is inside the body of the <see cref="Result"/> routine.</summary>
            private bool _inResultRoutine;

            /// <summary>
            /// Gets a declaration element at given location.
            /// </summary>
            public LangElement Result { get; private set; }

            /// <summary>
            /// Gets the declaration of a type which declaration contains the result, can be <c>null</c>.
            /// </summary>
            public TypeDecl TypeDeclCtx { get; private set; }

            /// <summary>
            /// Collected return expressions or <c>null</c>.
            /// </summary>
            public List<Expression> ReturnExpressions { get; private set; }

            /// <summary>
            /// Collected throw expressions or <c>null</c>.
            /// </summary>
            public List<ThrowStmt> ThrowStmts { get; private set; }

            public DeclarationResolver(Text.Span lineSpan)
            {
                _linespan = lineSpan;
            }

            /// <summary>
            /// Uses intersection rather than containment: any node that overlaps the line is a
            /// candidate for descent, while the start-in-line tests below decide the Result.
            /// </summary>
            bool IsInPosition(Text.Span span)
            {
                return _linespan.IntersectsWith(span);
            }

            public override void VisitTypeDecl(TypeDecl x)
            {
                if (!IsInPosition(x.Span))
                    return;

                // A type that starts on the line becomes the Result and its members are not
                // visited; otherwise the type becomes the context and its members are searched.
                if (_linespan.Contains(x.Span.Start))
                {
                    // the decl starts on the caret position
                    this.Result = x;
                    return;
                }

                TypeDeclCtx = x;
                base.VisitTypeDecl(x);
            }

            public override void VisitMethodDecl(MethodDecl x)
            {
                if (!IsInPosition(x.Span))
                    return;

                // Only a routine that starts on the line is taken. One that merely spans the line
                // is not descended into, so declarations nested inside a body are not found.
                if (_linespan.Contains(x.Span.Start))
                {
                    this.Result = x;

                    // Reset so that returns and throws from an earlier matched routine do not
                    // carry over.
                    ReturnExpressions = null;
                    ThrowStmts = null;

                    // Saved and restored around the body, so returns and throws are collected only
                    // inside this routine's body.
                    var outer = _inResultRoutine;
                    _inResultRoutine = true;
                    base.VisitMethodDecl(x);
                    _inResultRoutine = outer;
                }
            }

            public override void VisitFunctionDecl(FunctionDecl x)
            {
                if (!IsInPosition(x.Span))
                    return;

                if (_linespan.Contains(x.Span.Start))
                {
                    this.Result = x;

                    ReturnExpressions = null;
                    ThrowStmts = null;

                    var outer = _inResultRoutine;
                    _inResultRoutine = true;
                    base.VisitFunctionDecl(x);
                    _inResultRoutine = outer;
                }
            }

            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                // Closures have their own returns and throws, so collection is switched off inside
                // them and restored afterwards.
                var outer = _inResultRoutine;
                _inResultRoutine = false;
                base.VisitLambdaFunctionExpr(x);
                _inResultRoutine = outer;
            }

            public override void VisitJumpStmt(JumpStmt x)
            {
                // Does not visit further into the statement; a bare return adds null, which
                // BuildPHPDoc counts toward "void".
                if (x.Type == JumpStmt.Types.Return && _inResultRoutine)
                {
                    (ReturnExpressions ?? (ReturnExpressions = new List<Expression>())).Add(x.Expression);
                }
            }

            public override void VisitThrowStmt(ThrowStmt x)
            {
                // The whole statement is kept so BuildPHPDoc can read the class from a throw new
                // expression.
                if (_inResultRoutine)
                    (ThrowStmts ?? (ThrowStmts = new List<ThrowStmt>())).Add(x);
            }

            public override void VisitFieldDecl(FieldDecl x)
            {
                // Position is judged by the containing element, so every field declared in one
                // statement matches when that statement starts on the line, and the last one
                // visited remains the Result.
                var container = x.ContainingElement;
                if (!IsInPosition(container.Span))
                    return;

                if (_linespan.Contains(container.Span.Start))
                {
                    this.Result = x;
                }
            }

            public override void VisitGlobalConstantDecl(GlobalConstantDecl x)
            {
                this.VisitConstantDecl(x);  // will be visited twice if within a class
            }

            public override void VisitClassConstantDecl(ClassConstantDecl x)
            {
                this.VisitConstantDecl(x);  // global constant will be visited twice in any case
            }

            public override void VisitConstantDecl(ConstantDecl x)
            {
                // As with fields, constants sharing one declaration statement all match, and the
                // last one visited wins.
                var container = x.ContainingElement;
                if (!IsInPosition(container.Span))
                    return;

                if (_linespan.Contains(container.Span.Start))
                {
                    this.Result = x;
                }
            }

            public override void VisitDirectFcnCall(DirectFcnCall x)
            {
                if (!IsInPosition(x.Span))
                    return;

                // Among direct calls only define(...) counts, and call arguments are not visited.
                if (SpanUtils.IsDefineCall(x))
                {
                    if (_linespan.Contains(x.Span.Start))
                    {
                        this.Result = x;
                    }
                }
            }

            /// <summary>
            /// Has no intersection test: a namespace that starts on the line becomes the Result,
            /// and any other namespace is descended into.
            /// </summary>
            public override void VisitNamespaceDecl(NamespaceDecl x)
            {
                // asssign result and stop processing whole namespace

                if (_linespan.Contains(x.Span.Start))
                {
                    this.Result = x;
                }
                else
                {   // visit the scope as well (might be enclosed within multiple namespaces in the same file)
                    base.VisitNamespaceDecl(x);
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Maps a doc tag name, including its leading @, to a snippet body whose ${n:default}
    /// placeholders number the tag's arguments.
    /// </summary>
    internal static class PHPDocTags
    {
        static readonly Dictionary<string, string> s_snippets = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"@author", "@author ${1:name} <${2:email}>"},
            {"@category", "@category ${1:description}" },
            {"@copyright", "@copyright ${1:2019} ${2:name}"},
            {"@deprecated", "@deprecated ${1:version}" },
            {"@example", "@example ${1:location} ${2:description}" },
            {"@group", "@group ${1:group}" },
            {"@ignore", "@ignore ${1:description}" },
            {"@internal", "@internal ${1:description}" },
            {"@license", "@license ${1:MIT}" },
            {"@link", "@link ${1:https://www.example.com}" },
            {"@method", "@method ${1:mixed} ${2:name()}" },
            {"@package", "@package ${1:category}" },
            {"@param", "@param ${1:mixed} $${2:name}" },
            {"@property", "@property ${1:mixed} $${2:name}" },
            {"@property-read", "@property-read ${1:mixed} $${2:name}" },
            {"@property-write", "@property-write ${1:mixed} $${2:name}" },
            {"@return", "@return ${1:mixed}" },
            {"@see", "@see ${1:https://www.example.com}" },
            {"@since", "@since ${1:1.0.0}" },
            {"@source", "@source ${1:location} ${2:description}" },
            {"@subpackage", "@subpackage ${1:category}" },
            {"@throws", "@throws ${1:Exception}" },
            {"@todo", "@todo ${1:text}" },
            {"@uses", "@uses ${1:name::function} ${2:Name}" },
            {"@var", "@var ${1:mixed}" },
            {"@version", "@version ${1:1.0.0}" },
        };

        /// <summary>
        /// Returns false and a null snippet for an unknown tag.
        /// </summary>
        public static bool TryGetSnippet(string tagname, out string snippet) => s_snippets.TryGetValue(tagname, out snippet);
    }
}
