/*
 * Generates the text of a PHPDoc comment for the PHP declaration that begins on a given source
 * line. BuildPHPDocSnippet parses the code and runs DeclarationResolver over the syntax tree. The
 * resolver finds that declaration and, for a matching routine, its return and throw expressions,
 * plus any yield expressions it reaches. The comment lines are then written into a SnippetContent.
 * Editable parts such as the summary and the parameter, return and property types are written as
 * $id$ placeholders, with their defaults registered as SnippetLiteral objects. GetText later
 * substitutes those defaults, turns $$ into $, indents every line to the declaration's
 * indentation, and reports where the summary text landed.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.Linq;
using Renvilia.PHP.Text;
using System.Collections.Generic;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Errors;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.ControlFlow.TypeRef;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Ast;

namespace PHP.VisualStudio.Language.CodeSnippets
{
    /// <summary>
    /// Builds PHPDoc comment snippets for declarations.
    /// </summary>
    internal sealed class PHPDocSnippet
    {
        #region DeclarationResolver

        /// <summary>
        /// Walks the tree and keeps in Result a declaration whose span starts on the target line. A
        /// later match overwrites an earlier one, so the last match in visit order wins. While the
        /// walk is inside the matched routine, it also collects that routine's return and throw
        /// expressions.
        /// </summary>
        class DeclarationResolver : TreeVisitor
        {
            /// <summary>Declaration.</summary>
            public LangElement Result { get; private set; }

            /// <summary>
            /// Holds a type declaration that spans the line without starting on it, which is the
            /// type enclosing a matched method. BuildPHPDocSnippet documents a MethodDecl only when
            /// this is non-null.
            /// </summary>
            public TypeDecl TypeDeclCtx { get; private set; }

            /// <summary>Return expressions related to the <see cref="Result"/>.</summary>
            public List<Expression> ReturnExpressions { get; private set; }
            /// <summary>Throw expression related to the <see cref="Result"/>.</summary>
            public List<ThrowEx> ThrowExpressions { get; private set; }
            /// <summary>Yield expressions related to the <see cref="Result"/>.</summary>
            public List<IYieldLikeEx> YieldExpressions { get; private set; }

            /// <summary>Span of the line.</summary>
            private readonly Span _linespan;

            /// <summary>Whether the visitor is inside the body of the <see cref="Result"/> routine.</summary>
            private bool _inResultRoutine;

            public DeclarationResolver(int line, ILineBreaks linebreaks)
            {
                // The target line's span is computed once, and every check below compares node
                // spans against it.
                _linespan = Utils.GetLineSpan(linebreaks, line);
            }

            bool IsInPosition(Span span)
            {
                // Any overlap counts, so a node spanning many lines is entered when the line falls
                // anywhere inside it. Whether a node starts on the line is tested separately with
                // Contains.
                return _linespan.IntersectsWith(span);
            }

            public override void VisitTypeDecl(TypeDecl x)
            {
                if (!IsInPosition(x.Span)) return;

                // A type that starts on the line is itself the result, and its members are not
                // visited. A method written on the same line as its class header is therefore
                // never selected.
                if (_linespan.Contains(x.Span.Start))
                {
                    this.Result = x;
                    return;
                }
                else
                {
                    // Otherwise the line lies within the type's body. Remembering the type lets a
                    // method inside it be documented; with nested types, the innermost one entered
                    // last is kept.
                    this.TypeDeclCtx = x;
                }

                base.VisitTypeDecl(x);
            }

            public override void VisitMethodDecl(MethodDecl x)
            {
                if (!IsInPosition(x.Span)) return;

                // The flag is saved and restored, so leaving a nested routine resumes the
                // enclosing routine's state. Only a method that starts on the line turns the flag
                // on.
                var outer = _inResultRoutine;
                _inResultRoutine = _linespan.Contains(x.Span.Start);
                if (_inResultRoutine)
                {
                    this.Result = x;
                    // Clearing the lists discards returns and throws gathered for an earlier
                    // match, so the lists describe only this routine.
                    this.ReturnExpressions = null;
                    this.ThrowExpressions = null;
                }
                base.VisitMethodDecl(x);
                _inResultRoutine = outer;
            }

            public override void VisitFunctionDecl(FunctionDecl x)
            {
                if (!IsInPosition(x.Span)) return;

                // Same bookkeeping as VisitMethodDecl, applied to functions.
                var outer = _inResultRoutine;
                _inResultRoutine = _linespan.Contains(x.Span.Start);
                if (_inResultRoutine)
                {
                    this.Result = x;
                    this.ReturnExpressions = null;
                    this.ThrowExpressions = null;
                }
                base.VisitFunctionDecl(x);
                _inResultRoutine = outer;
            }

            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                var outer = _inResultRoutine;
                // Returns and throws inside a closure belong to the closure, not to the documented
                // routine, so collection is switched off while the closure is visited.
                _inResultRoutine = false;
                base.VisitLambdaFunctionExpr(x);
                _inResultRoutine = outer;
            }

            public override void VisitJumpStmt(JumpStmt x)
            {
                // A bare return; adds a null entry. BuildPHPDoc relies on this to tell a void
                // routine (all entries null) from one that returns values.
                if (x.Type == JumpStmt.Types.Return && _inResultRoutine)
                {
                    (ReturnExpressions ?? (ReturnExpressions = new List<Expression>())).Add(x.Expression);
                }
            }

            public override void VisitYieldEx(YieldEx x)
            {
                (YieldExpressions ?? (YieldExpressions = new List<IYieldLikeEx>())).Add(x);
            }

            public override void VisitYieldFromEx(YieldFromEx x)
            {
                (YieldExpressions ?? (YieldExpressions = new List<IYieldLikeEx>())).Add(x);
            }

            public override void VisitThrowEx(ThrowEx x)
            {
                if (_inResultRoutine)
                    (ThrowExpressions ?? (ThrowExpressions = new List<ThrowEx>())).Add(x);
                // The base visit runs afterwards, so a throw nested inside the thrown expression,
                // such as in a ?? fallback, is collected as well.
                base.VisitThrowEx(x);
            }


            public override void VisitFieldDecl(FieldDecl x)
            {
                if (!IsInPosition(x.Span)) return;

                // Only a property that starts on the line is taken. When several properties in one
                // list start on the line, the last one visited wins.
                if (_linespan.Contains(x.Span.Start))
                {
                    this.Result = x;
                }
            }

            public override void VisitExpressionStmt(ExpressionStmt x)
            {
                if (_linespan.Contains(x.Span.Start))
                {
                    var assignment = x.Expression as AssignEx;
                    if (assignment != null)
                    {
                        // Only an assignment to a plain variable such as $a = ... becomes the
                        // result, not one to a member such as $this->a. This lets a @var comment
                        // be offered for local variables.
                        if (assignment.LValue is DirectVarUse directVar && directVar.IsMemberOf == null)
                        {
                            Result = directVar;
                        }
                    }
                }

                // Children are still visited, so a later match inside the statement replaces this
                // result.
                base.VisitExpressionStmt(x);
            }

            public override void VisitGlobalStmt(GlobalStmt x)
            {
                if (_linespan.Contains(x.Span.Start))
                {
                    this.Result = x;
                }
            }

            public override void VisitGlobalConstantDecl(GlobalConstantDecl x)
            {
                // Global and class constants both go through the shared constant logic.
                VisitConstantDecl(x);
            }

            public override void VisitClassConstantDecl(ClassConstantDecl x)
            {
                VisitConstantDecl(x);
            }

            public override void VisitConstantDecl(ConstantDecl x)
            {
                if (!IsInPosition(x.Span)) return;

                if (_linespan.Contains(x.Span.Start))
                {
                    this.Result = x;
                }
            }

            public override void VisitEnumCaseDecl(EnumCaseDecl x)
            {
                if (IsInPosition(x.Span) && _linespan.Contains(x.Span.Start))
                {
                    Result = x;
                }
            }

            public override void VisitDirectFcnCall(DirectFcnCall x)
            {
                if (!IsInPosition(x.Span)) return;

                // Only define() calls are documented. The name and value that IsDefineCall returns
                // are not used here.
                if (AstHelpers.IsDefineCall(x, out var name, out var value) && _linespan.Contains(x.Span.Start))
                {
                    Result = x;
                }
            }

            public override void VisitNamespaceDecl(NamespaceDecl x)
            {
                // A namespace that starts on the line becomes the result and its body is skipped;
                // otherwise the body is searched. There is no overlap check here, so every
                // namespace is entered and the position checks happen in its members.
                if (_linespan.Contains(x.Span.Start))
                {
                    this.Result = x;
                }
                else
                {
                    base.VisitNamespaceDecl(x);
                }
            }
        }

        #endregion

        #region SnippetLiteral

        /// <summary>
        /// Snippet Content Declaration.
        /// </summary>
        internal sealed class SnippetLiteral
        {
            #region Constants

            /// <summary>
            /// The XML Literal element of a Visual Studio code snippet; ToString fills it with ID,
            /// default and tooltip, in that order.
            /// </summary>
            const string Template = "<Literal><ID>{0}</ID><Default>{1}</Default><ToolTip>{2}</ToolTip></Literal>";

            #endregion

            #region Properties

            /// <summary>
            /// Identification of the literal.
            /// </summary>
            public string ID { get; set; }

            /// <summary>
            /// Tooltip hint text to show in the snippet.
            /// </summary>
            public string Tooltip { get; set; }

            /// <summary>
            /// Default value of the literal.
            /// </summary>
            public string Default { get; set; }

            #endregion

            #region Initialization

            public SnippetLiteral(string id, string @default, string tooltip)
            {
                ID = id;
                Default = @default;
                Tooltip = tooltip;
            }

            #endregion

            #region Object

            public override string ToString()
            {
                return string.Format(Template, ID, Default, Tooltip);
            }

            #endregion
        }

        #endregion

        #region SnippetContent

        /// <summary>
        /// Contains outputtable snippet text and declarations.
        /// </summary>
        internal sealed class SnippetContent
        {
            #region Constants

            /// <summary>
            /// A Visual Studio code snippet document. {0} takes the literal declarations and {1}
            /// the code, which is followed by the reserved $selected$ and $end$ markers of the
            /// snippet format.
            /// </summary>
            const string Template =
@"<?xml version=""1.0"" encoding=""utf-8"" ?>
<CodeSnippets  xmlns=""http://schemas.microsoft.com/VisualStudio/2005/CodeSnippet""><CodeSnippet Format=""1.0.0"">
		<Header>
            <Author>SNIPPETWORKS</Author>
			<SnippetTypes><SnippetType>Expansion</SnippetType></SnippetTypes>
		</Header>
		<Snippet>
			<Declarations>{0}</Declarations>
			<Code Language=""php""><![CDATA[{1}$selected$$end$]]></Code>
		</Snippet>
	</CodeSnippet>
</CodeSnippets>";

            #endregion

            #region Fields

            /// <summary>
            /// The line break written into the output. Lines are built with AppendLine, so they use
            /// Environment.NewLine, which Indent replaces with this value.
            /// </summary>
            readonly string _newline;

            /// <summary>
            /// The prefix put before every output line; BuildPHPDocSnippet sets it to the
            /// declaration line's leading whitespace. A null value adds nothing in the string
            /// concatenation.
            /// </summary>
            string _indent;

            #endregion

            #region Properties

            /// <summary>Indentation used once for every line.</summary>
            public string Indentation
            {
                get { return _indent; }
                set { _indent = value; }
            }

            #endregion

            #region Fields

            /// <summary>
            /// Keyed by literal ID, so adding a literal with an existing ID replaces the earlier
            /// one.
            /// </summary>
            Dictionary<string, SnippetLiteral> _literals = new Dictionary<string, SnippetLiteral>();

            /// <summary>
            /// Raw comment text holding $id$ placeholders and $$ escapes, filled through Builder by
            /// BuildPHPDoc and BuildPHPDocSnippet.
            /// </summary>
            StringBuilder _content = new StringBuilder(128);

            #endregion

            #region Initialization

            public SnippetContent(string newline)
            {
                _newline = newline;
            }

            #endregion

            #region Helpers

            string Indent(string text)
            {
                return _indent + text.Replace(Environment.NewLine, _newline + _indent).TrimEnd(new char[0]);
            }

            #endregion

            #region Object

            public override string ToString()
            {
                // The summary span is computed here but discarded.
                Span summaryspan = Span.Invalid;
                return GetText(out summaryspan);
            }

            public string GetText(out Span summarySpan)
            {
                summarySpan = Span.Invalid;

                // An empty builder gives an empty string and an invalid span. This happens, for
                // example, when the resolver matched a node kind that no branch in
                // BuildPHPDocSnippet writes.
                if (_content.Length == 0)
                {
                    return string.Empty;
                }

                // Literals
                string summarySelected = null;

                // format content using literals:
                var content = new StringBuilder(_content.ToString());
                foreach (var literal in _literals.Values)
                {
                    // The summary default is wrapped in &# and #& so it can still be found in the
                    // final text after indentation has shifted its offset.
                    var value = literal.ID == "summary" ? "&#" + literal.Default + "#&" : literal.Default;

                    if (literal.ID == "summary")
                    {
                        summarySelected = value;
                    }

                    // Placeholders are replaced first and $$ is unescaped afterwards. For example,
                    // with a vartype default of int, " * @var $vartype$ $$x" ends as " * @var int
                    // $x".
                    content.Replace("$" + literal.ID + "$", value);
                }

                // indentation
                var text = Indent(content.ToString().Replace("$$", "$"));

                // summary highlighting
                if (summarySelected != null)
                {
                    // i is an offset into the indented text, so the reported span already accounts
                    // for the indent prefixes.
                    int i = text.IndexOf(summarySelected);
                    if (i >= 0)
                    {
                        // With the default "Summary of foo", the marked value is "&#Summary of
                        // foo#&" (18 chars). Substring(2, 14) recovers the 14-char default, the
                        // markers are cut out of the text, and the span becomes (i, 14).
                        var summarydefault = summarySelected.Substring(2, summarySelected.Length - 4);   // without prefix and postfix markings
                        text = text.Remove(i) + summarydefault + text.Substring(i + summarySelected.Length);

                        summarySpan = new Span(i, summarydefault.Length);
                    }
                }

                //
                return text;
            }

            /// <summary>
            /// Sets the literal within the snippet.
            /// </summary>
            /// <param name="literal">Literal content. Cannot be a <c>null</c> reference.</param>
            public void AddLiteral(SnippetLiteral literal)
            {
                ExceptionUtils.ThrowIfNull<PHPDocSnippet.SnippetLiteral>(literal);
                // An empty ID would make the placeholder "$$", the same text as the dollar escape,
                // so it throws ArgumentException.
                if (string.IsNullOrEmpty(literal.ID))
                    throw new ArgumentException();

                _literals[literal.ID] = literal;
            }

            /// <summary>
            /// Gets reference to the snippet content builder.
            /// </summary>
            public StringBuilder Builder => _content;

            #endregion
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds the indent literal of the position.
        /// </summary>
        static string/*!*/GetPositionIndent(string code, ILineBreaks linebreaks, Span p)
        {
            // The indent is taken from the line where the span starts, not from the span's own
            // column. A declaration preceded by modifiers or other code on that line still gets
            // the line's leading whitespace.
            int line = TextUtils.GetLineFromPosition(linebreaks, p.Start);
            var lspan = Utils.GetLineSpan(linebreaks, line);
            var srctext = (lspan.GetText(code));

            if (srctext != null)
            {
                int i = srctext.IndexOfNonWhiteSpace();
                // Only leading whitespace is returned. A result that is not positive, such as 0
                // for a line that starts with code, gives the empty indent below.
                if (i > 0)
                {
                    //
                    return srctext.Remove(i);
                }
            }

            //
            return string.Empty;
        }

        /// <summary>
        /// Formats the type mask as a PHPDoc type string.
        /// </summary>
        static string/*!*/TypeRefToPhpDocTypeString(TypeRefContext/*!*/tctx, TypeRefMask tmask, NamingContext naming)
        {
            return tctx.ToString(tmask, true, false, true, default(TypeRefContext.NullTypeSyntax), naming, default(TypeRefContext.QualifiedNameToStringType), 3);
        }

        static string TypeToPhpDocTypeString(TypeRef tref, NamingContext naming)
        {
            if (tref == null)
            {
                return null;
            }
            // A nullable type such as ?Foo is written as its target followed by |null, giving
            // Foo|null. Other types use their short form under the naming context.
            if (tref is NullableTypeRef nullable)
            {
                return TypeToPhpDocTypeString(nullable.TargetType, naming) + "|null";
            }
            else
            {
                return tref.ToShortString(naming);
            }
        }

        static void BuildPHPDoc(SnippetContent snippet, IRoutine/*!*/routine, IProjectContainer project, List<Expression> returnExpressions, List<ThrowEx> throwStatements, List<IYieldLikeEx> yields)
        {
            // Stays null until a throw or return needs analysis. A non-null result of
            // EnsureRoutineAnalysed is reused, while a null result is requested again on the next
            // need.
            LocalsTable localsTable = null;
            // Passed by ref to the analysis, which may change the flags.
            var aflags = new AnalysisContext() { Flags = AnalysisContext.ContextFlags.AnalysisOnly };
            // A fresh type context, used only to turn parameter type hints into masks.
            var tctx = new TypeRefContext();

            var syntaxFormalParams = routine.Signature;

            // Builder for XML Content:
            var template = snippet.Builder;

            //
            // Write the PHPDoc
            //

            // summary:
            template.AppendLine("/**");
            template.AppendLine(" * $summary$");
            // The summary defaults to "Summary of " plus the routine name, for example "Summary of
            // foo".
            snippet.AddLiteral(new SnippetLiteral("summary", "Summary of " + routine.Name.ToString(), null));

            // parameters:
            foreach (var p in syntaxFormalParams.FormalParams)
            {
                // Null entries in the parameter list are skipped.
                if (p != null)
                {
                    string phpDocTypeString = null;

                    if (p.TypeHint != null)
                    {
                        var tmask = tctx.GetTypeMask(p.TypeHint, routine);

                        // When InitValue satisfies IsNull() and the parameter is not variadic,
                        // null is added to the hinted mask.
                        if (p.InitValue.IsNull() && !p.IsVariadic)
                            tmask |= tctx.GetNullTypeMask();

                        phpDocTypeString = TypeRefToPhpDocTypeString(tctx, tmask, routine.NamingCtx);
                    }

                    if (phpDocTypeString != null)
                    {
                        if (p.IsVariadic)
                        {
                            // A variadic parameter gets an array of its hinted type; for example,
                            // int ...$xs is documented as int[].
                            phpDocTypeString += "[]";   // T[]
                        }
                    }
                    else
                    {
                        // Without a hint, a variadic parameter is documented as array and any
                        // other parameter as mixed.
                        phpDocTypeString = p.IsVariadic ? "array" : "mixed";
                    }

                    // {0} becomes the $_name$ placeholder for the editable type. $${1} is the
                    // parameter name written after an escaped dollar, which GetText turns into a
                    // single $.
                    template.AppendLine(string.Format(
                        " * @param {0} $${1} ",
                        "$_" + p.Name.ToString() + "$",
                        p.Name.Name.Value
                        ));

                    // The literal ID equals the placeholder without its dollar signs, so GetText
                    // substitutes the computed type there.
                    snippet.AddLiteral(new SnippetLiteral(
                        "_" + p.Name.ToString(),
                        phpDocTypeString,
                        "Parameter type hint."
                        ));
                }
            }

            // throws:
            if (throwStatements != null)
            {
                // A set, so several throws of the same class produce a single @throws line.
                var exceptions = new HashSet<QualifiedName>();

                foreach (var throwEx in throwStatements)
                {
                    // The fallback used when the thrown class cannot be read from the syntax.
                    var name = Renvilia.PHP.ControlFlow.NameUtils.SpecialNames.Exception;

                    if (throwEx.Expression is NewEx newEx)
                    {
                        // Only a statically named class, as in throw new Foo(), is used; a dynamic
                        // class name keeps the fallback.
                        if (newEx.ClassNameRef.QualifiedName.HasValue)
                        {
                            name = newEx.ClassNameRef.QualifiedName.Value;
                        }
                    }
                    else
                    {
                        // For any other thrown expression, the object types come from flow
                        // analysis. If the analysis returns no locals table, the fallback
                        // Exception is added instead.
                        localsTable = localsTable ?? project.Analysis.EnsureRoutineAnalysed(routine, ref aflags);
                        if (localsTable != null)
                        {
                            var clsCtxs = localsTable.TypeRefContext.GetObjectTypes(throwEx.Expression.TypeInfoValue);
                            foreach (var typeref in clsCtxs)
                                exceptions.Add(typeref.QualifiedName);
                            // continue skips the fallback, so a thrown value with no inferred
                            // object type adds no @throws entry at all.
                            continue;
                        }
                    }

                    exceptions.Add(name);
                }

                foreach (var exQName in exceptions)
                {
                    // Each name is shortened under the routine's naming context. The line has no
                    // placeholder, so it is fixed text rather than an editable literal.
                    template.AppendLine(string.Format(
                        " * @throws " + exQName.ToShortString(Renvilia.PHP.Syntax.AliasKind.Type, routine.NamingCtx) + " ",
                        Array.Empty<object>()));
                }
            }

            // return values:
            if (yields != null && yields.Count != 0)
            {
                // Yields are checked first, so any yield makes the return type default to
                // Generator, whatever return statements the routine has.
                template.AppendLine(" * @return $returnType$");
                snippet.AddLiteral(new SnippetLiteral(
                    "returnType",
                    Renvilia.PHP.ControlFlow.NameUtils.SpecialNames.Generator.WithFullyQualified(true).ToShortString(Renvilia.PHP.Syntax.AliasKind.Type, routine.NamingCtx),
                    "Generator return type."
                    ));
            }
            else if (returnExpressions != null && returnExpressions.Count > 0)
            {
                localsTable = localsTable ?? project.Analysis.EnsureRoutineAnalysed(routine, ref aflags);

                //
                var rtype = returnExpressions.All(x => x == null)
                    ? "void"
                    : (localsTable != null ? TypeRefToPhpDocTypeString(localsTable.TypeRefContext, localsTable.ReturnType, routine.NamingCtx) : "mixed");

                template.AppendLine(" * @return $returnType$");
                snippet.AddLiteral(new SnippetLiteral("returnType", rtype, "Function return type."));
            }
            else
            {
                // With no return statements, a routine whose flags say it may never return gets
                // @return never. Otherwise a declared return type is written as fixed text, and
                // with neither, no @return line is added.
                if (NoReturnsFlagsProperty.TryGet(routine.Element, out var noReturns) && noReturns.NoReturnFlags.MayNeverReturn())
                {
                    template.AppendLine(" * @return never");
                }
                else
                {
                    if (routine.ReturnType != null)
                    {
                        template.AppendLine(" * @return " + TypeToPhpDocTypeString(routine.ReturnType, routine.NamingCtx));
                    }
                }
            }

            //
            template.AppendLine(" */");
        }

        /// <summary>
        /// Returns null when parsing produces no tree or no declaration starts on the line.
        /// Otherwise it returns a snippet whose Indentation is the leading whitespace of the
        /// declaration's line. Parse errors are discarded, so any tree the parser does produce is
        /// used.
        /// </summary>
        public static SnippetContent BuildPHPDocSnippet(string/*!*/code, int line, string/*!*/newline, IProjectContainer project)
        {
            GlobalCode gcode;
            {
                var parseCode = CodeParserHelper.ParseCode(project, @"c:\dummy.php", code, out CommonError[] _);
                gcode = parseCode.Ast;
                if (gcode == null)
                {
                    return null;
                }
            }


            var declres = new DeclarationResolver(line, gcode.ContainingSourceUnit.LineBreaks);
            // The visitor walks the whole file once. Its Result and the lists it collected drive
            // the branches below.
            declres.VisitGlobalCode(gcode);

            //
            if (declres.Result != null)
            {
                var snippet = new SnippetContent(newline);
                // The default indent comes from the line where the result starts; some branches
                // below recompute it from a containing list.
                string indent = GetPositionIndent(code, gcode.ContainingSourceUnit.LineBreaks, declres.Result.Span);

                if (declres.Result is FunctionDecl syntaxFunction)
                {
                    var routine = RoutineFactory.CreateRoutine(syntaxFunction);

                    BuildPHPDoc(snippet, routine, project, declres.ReturnExpressions, declres.ThrowExpressions, declres.YieldExpressions);
                }
                else if (declres.Result is MethodDecl syntaxMethod && declres.TypeDeclCtx != null)
                {
                    var routine = RoutineFactory.CreateRoutine(syntaxMethod);

                    BuildPHPDoc(snippet, routine, project, declres.ReturnExpressions, declres.ThrowExpressions, declres.YieldExpressions);
                }
                else if (declres.Result is TypeDecl syntaxTypeDeclaration)
                {
                    var template = snippet.Builder;

                    // summary:
                    template.AppendLine("/**");
                    template.AppendLine(" * $summary$");
                    // Types get only a summary, whose default names the type.
                    snippet.AddLiteral(new SnippetLiteral("summary", "Summary of " + syntaxTypeDeclaration.Name.Name.Value, null));
                    template.AppendLine(" */");
                }
                else if (declres.Result is ConstantDecl syntaxConstantDeclaration)
                {
                    // For a constant in a ConstDeclList, the indent comes from the line where the
                    // list begins rather than from this constant's own line.
                    indent = GetPositionIndent(code, gcode.ContainingSourceUnit.LineBreaks, (syntaxConstantDeclaration.ContainingElement is ConstDeclList cl ? (LangElement)cl : syntaxConstantDeclaration).Span);

                    var template = snippet.Builder;

                    // summary:
                    template.AppendLine("/**");
                    template.AppendLine(" * $summary$");
                    snippet.AddLiteral(new SnippetLiteral("summary", "Summary of " + syntaxConstantDeclaration.Name.Value, null));
                    template.AppendLine(" */");
                }
                else if (declres.Result is EnumCaseDecl enumCase)
                {
                    indent = GetPositionIndent(code, gcode.ContainingSourceUnit.LineBreaks, enumCase.Span);

                    var template = snippet.Builder;

                    // summary:
                    template.AppendLine("/**");
                    template.AppendLine(" * $summary$");
                    snippet.AddLiteral(new SnippetLiteral("summary", "Summary of " + enumCase.Name.Name.Value, null));
                    template.AppendLine(" */");
                }
                else if (AstHelpers.IsDefineCall(declres.Result, out var _name, out var _value))
                {
                    var template = snippet.Builder;

                    // summary:
                    template.AppendLine("/**");
                    template.AppendLine(" * $summary$");
                    snippet.AddLiteral(new SnippetLiteral("summary", "Summary", null));
                    template.AppendLine(" */");
                }
                else if (declres.Result is FieldDecl syntaxField)
                {
                    // For a property, the indent and type come from its FieldDeclList: the
                    // declared property type when present, otherwise the mixed default. Without a
                    // list, the result's own indent and the mixed default are kept.
                    var fieldsList = (syntaxField.ContainingElement as FieldDeclList);
                    var varType = Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc.MixedTypeName;
                    if (fieldsList != null)
                    {
                        indent = GetPositionIndent(code, gcode.ContainingSourceUnit.LineBreaks, (fieldsList != null ? (LangElement)(fieldsList) : (LangElement)syntaxField).Span);

                        if (fieldsList.Type != null)
                        {
                            varType = fieldsList.Type.ToShortString(fieldsList.ContainingType.GetNamingContext());
                        }
                    }

                    var template = snippet.Builder;

                    // summary:
                    template.AppendLine("/**");
                    template.AppendLine(" * $summary$");
                    snippet.AddLiteral(new SnippetLiteral("summary", "Summary of $" + syntaxField.Name.Value, null));

                    //  type:
                    template.AppendLine(" * @var $fldType$");

                    snippet.AddLiteral(new SnippetLiteral("fldType", varType, "Type of the property $" + syntaxField.Name.Value));

                    template.AppendLine(" */");
                }
                else if (declres.Result is NamespaceDecl syntaxNamespaceDeclaration)
                {
                    var template = snippet.Builder;

                    // summary:
                    template.AppendLine("/**");
                    template.AppendLine(" * $summary$");
                    snippet.AddLiteral(new SnippetLiteral("summary", "Summary of namespace " + syntaxNamespaceDeclaration.QualifiedName.QualifiedName.NamespacePhpName, null));
                    template.AppendLine(" */");
                }
                else if (declres.Result is DirectVarUse varUse)
                {
                    var template = snippet.Builder;

                    template.AppendLine("/**");
                    // A local variable assignment gets only a @var line, with an editable type
                    // defaulting to TypeRefMask.MixedTypeName, followed by the variable name;
                    // there is no summary line.
                    template.AppendLine(" * @var $vartype$ $$" + varUse.VarName.Value);

                    // vartype:
                    snippet.AddLiteral(new SnippetLiteral("vartype", TypeRefMask.MixedTypeName, null));

                    template.AppendLine(" */");
                }
                else if (declres.Result is GlobalStmt globalStmt)
                {
                    var template = snippet.Builder;

                    template.AppendLine("/**");

                    // Only directly named globals are documented. Each gets its own literal, named
                    // after it plus "_type", so separate globals don't share one type placeholder;
                    // a repeated name maps to the same ID and AddLiteral keeps the last.
                    foreach (var direct in globalStmt.VarList.OfType<DirectVarUse>())
                    {
                        var vartypeLiteral = direct.VarName.Value + "_type";
                        template.AppendLine(" * @global $" + vartypeLiteral + "$ $$" + direct.VarName.Value);

                        // vartype:
                        snippet.AddLiteral(new SnippetLiteral(vartypeLiteral, TypeRefMask.MixedTypeName, null));
                    }

                    template.AppendLine(" */");
                }

                // GetText applies the indentation, so it is assigned after all branches, including
                // those that recomputed indent.
                snippet.Indentation = indent;
                return snippet;
            }
            else
            {
                // No declaration starts on the requested line.
                return null;
            }
        }

        #endregion
    }
}
