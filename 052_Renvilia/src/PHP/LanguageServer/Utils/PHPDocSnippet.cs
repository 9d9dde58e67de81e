/*
 * Turns a line break typed above a PHP declaration into a PHPDoc block. TryCreateSnippet reparses
 * the document with the typed line blanked out. DeclarationResolver then walks the new tree to
 * find the declaration that starts on the following line, gathering its returns, throws and
 * yields. GetTextEdit chooses content for that kind of declaration, and BuildPHPDoc fills @param,
 * @throws and @return for routines, using flow analysis when a project container is available.
 * SnippetContent accumulates the text with numbered VS Code placeholders, then either keeps them
 * or strips them to plain text, indented or collapsed to one line, and the resulting TextEdit
 * overwrites the typed line.
 */
using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.LanguageServer.Utils
{
    /// <summary>
    /// Carries the typed line's span, the project and the resolver from TryCreateSnippet to
    /// GetTextEdit; an instance is only built once the resolver has a non-null Result, which
    /// GetTextEdit relies on without checking.
    /// </summary>
    internal class PHPDocSnippet
    {
        /// <summary>
        /// Span of the typed line in the edited document's source coordinates; GetTextEdit maps it
        /// to a range and replaces it with the generated block.
        /// </summary>
        private readonly Span _lineSpan;
        /// <summary>
        /// Cast to IProjectContainer when building routine docs; if the cast yields null, flow
        /// analysis is skipped and return types fall back to declared or syntactic ones.
        /// </summary>
        private readonly IProject _project;
        private readonly DeclarationResolver _resolver;

        internal PHPDocSnippet(Span lineSpan, IProject project, DeclarationResolver resolver)
        {
            _lineSpan = lineSpan;
            _project = project;
            _resolver = resolver;
        }

        /// <summary>
        /// Runs one DeclarationResolver pass over the whole tree; the returned visitor carries
        /// Result plus the collected returns, throws and yields.
        /// </summary>
        internal static DeclarationResolver ResolveDeclarationAt(GlobalCode gc, Span lineSpan)
        {
            var visitor = new DeclarationResolver(lineSpan);
            visitor.VisitGlobalCode(gc);
            return visitor;
        }

        /// <summary>
        /// For the given enter position, given its text snippet (<see cref="PhpTextDocument"/>), attempts to locate the line (source),
        /// than maps back the line source to the project (<see cref="ITextProjection"/>), parses the entire snippet <see cref="PhpSourceUnit"/>.
        ///
        /// On the resulting tree, the method attempts to find the respective function (<see cref="FunctionDecl"/>) by mapping the source position.
        ///
        /// If found the method will generate a snippet of type <see cref="TextEdit"/>
        ///
        /// </summary>
        /// <param name="workspaceHost"></param>
        /// <param name="projectContainer"></param>
        /// <param name="doc"></param>
        /// <param name="uri"></param>
        /// <param name="line"></param>
        /// <param name="isVSCode"></param>
        /// <returns></returns>
        public static TextEdit? TryCreateSnippet(IWorkspaceHost workspaceHost, IProjectContainer projectContainer, PhpTextDocument doc, ClientUri uri, int line, bool isVSCode = false)
        {
            var lineSnapshot = doc.SourceSnapshot;
            //Get the span of the line where the enter was pressed
            var prevLineSpan = TextUtils.GetLineSpan(lineSnapshot, line);
            //Exclude the \n that was used to activate the snippet
            var parseSpan = $"{lineSnapshot.GetText(new Span(0, prevLineSpan.Start))}{'\n'}{lineSnapshot.GetText(Span.FromBounds(prevLineSpan.End, lineSnapshot.TextLength))}";
            // The text of the typed line is dropped and a single '\n' put in its place, so the
            // parser sees the following declaration without that line's contents; the declaration
            // then begins on line + 1 of this rebuilt text.
            var parseSnapshot = TextSnapFactory.CreateTextSnapshot(null, parseSpan, (uint)0);
            //Create a PhpTextDocument from the snippet
            var parseDoc = new PhpTextDocument(projectContainer, uri, parseSnapshot, languageFeatures: doc.LanguageFeatures,
                new VersionStamp(DateTime.UtcNow, -1));

            // The unit is parsed over the rebuilt text, not the live document, so offsets in its
            // tree belong to parseSnapshot and must be mapped before use.
            var snippetSourceUnit = new PhpSourceUnit(parseDoc, null);

            // Three steps must all succeed: the parse, mapping the following line of the rebuilt
            // text, and mapping the typed line in the real document; any failure means no edit is
            // offered.
            if (PhpSourceUnit.ParseUnit(snippetSourceUnit, projectContainer, false,
                    out CommonError[] errors, out var _) &&
                //Map current project tracking text snapshot of current position
                parseDoc.TryMapFromSource(TextUtils.GetLineSpan(parseSnapshot, line + 1),
                    out var nlSpan//Map project text snapshot to the current snippet Line span
                )
                && doc.TryMapFromSource(prevLineSpan, out var previousLineSpawn))
            {
                //Resolve the AST of the snippet finding the element that we have just declared (using mapped span from current project)
                var resolvedFunction = ResolveDeclarationAt(snippetSourceUnit.Ast, nlSpan);

                //If we don't resolve an element or element type argument we don't handle the declaration.
                if (resolvedFunction.Result == null)
                    return null;

                // The mapped typed line becomes the range the edit overwrites, while the resolved
                // element supplies the content.
                return new PHPDocSnippet(previousLineSpawn, projectContainer, resolvedFunction).GetTextEdit(workspaceHost, doc, isVSCode);
            }

            // Reached when the parse or either mapping fails.
            return null;
        }

        private static void BuildPHPDoc(SnippetContent snippet, IRoutine routine, IProjectContainer? project, PHPDocSnippetSetting? docStyle, List<Expression>? returnExpressions,
            List<ThrowEx>? throwEx, List<IYieldLikeEx>? yields, string? codeSummary = null, bool useFullyQualifiedName = false)
        {
            //Functions
            var signature = routine.Signature;
            var tags = new List<PHPDocSnippetSetting.Tag>();

            snippet.AddStart();

            //Add description/title
            snippet.AddSummary(codeSummary ?? $"Summary of {routine.Name}", docStyle);

            //Iterate all @params and add to current positions.
            foreach (var formalParam in signature.FormalParams)
            {
                // Null entries in the formal parameter list are skipped rather than producing a
                // tag.
                if (formalParam != null)
                {
                    var pName = formalParam.Name.Name.Value;
                    // Passes true when the default value is the null constant, so the type name
                    // can show that the parameter accepts null.
                    var pTypeHint = formalParam.TypeHint.ToPHPDocTypeName((formalParam.InitValue?.IsNullConstant() == true), routine.NamingCtx, useFullyQualifiedName);

                    if (pTypeHint != null)
                    {
                        // A variadic parameter receives its arguments as an array, so a declared
                        // int ...$xs is documented as int[].
                        if (formalParam.IsVariadic)
                            pTypeHint += "[]";
                    }
                    else
                    {
                        // Without a type hint, a variadic parameter is documented as array and any
                        // other parameter as mixed.
                        pTypeHint = formalParam.IsVariadic ? QualifiedName.Array.ToString() : TypeRefMask.MixedTypeName;
                    }

                    // The value is a numbered placeholder, then an escaped \$ and the name; plain
                    // rendering turns \$ back into $, while a VS Code snippet reads it as a
                    // literal dollar.
                    tags.Add(new PHPDocSnippetSetting.Tag("param", $"{snippet.Placeholder(pTypeHint, "Parameter type hint.")} \\$" + pName));
                }
            }

            if (throwEx != null)
            {
                // Only throw new X(...) with a named class contributes. The set keeps each class
                // once even when thrown in several places; rethrown variables and dynamic class
                // names add nothing.
                var types = new HashSet<QualifiedName>();
                foreach (var ex in throwEx)
                {
                    if (ex.Expression is NewEx newEx)
                    {
                        if (newEx.ClassNameRef is INamedTypeRef namedTypeRef)
                            types.Add(namedTypeRef.ClassName);
                    }
                }

                foreach (var exTypeName in types)
                {
                    // The class name is written fully qualified or shortened against the routine's
                    // naming context, depending on the option, and is not wrapped in a
                    // placeholder.
                    tags.Add(new PHPDocSnippetSetting.Tag("throws", useFullyQualifiedName? exTypeName.ToFQNString() : $"{exTypeName.ToShortString(AliasKind.Type, routine.NamingCtx)} "));
                }
            }

            // Starts from the declared return type, which the block below may replace; a
            // constructor or destructor that returns no value skips that block and keeps only what
            // was declared.
            var paramTypeHint = routine.ReturnType.ToPHPDocTypeName(false, routine.NamingCtx, useFullyQualifiedName);

            var hasReturnExpressions = returnExpressions != null && returnExpressions.Count > 0;
            var hasYields = yields != null && yields.Count > 0;

            //Return valid
            if ((!routine.IsConstructor() && !routine.IsDestructor()) || hasReturnExpressions)
            {
                // Constructors and destructors reach this point only when they return a value.
                // Analysis runs only with a project container; otherwise locals is null and no
                // inferred type is available.
                AnalysisContext analysisCtx = new AnalysisContext();
                var locals = project?.Analysis.EnsureRoutineAnalysed(routine, ref analysisCtx);

                // A routine flagged as possibly never returning is documented as never unless it
                // yields, since calling a generator function still returns a Generator object.
                var mayNeverReturn = NoReturnsFlagsProperty.TryGet(routine.Element, out var noReturnContext) && noReturnContext.NoReturnFlags.MayNeverReturn();

                var tagReturns = ReturnsStaticTag.Has(routine.Element);

                var returnType = locals?.GetResolvedResultType(routine) ?? default(TypeRefMask);

                // Priority order: never, then void when there is no return value and no yield,
                // then the analysed type, then Generator, then mixed. A bare return; is recorded
                // as null, so function f() { return; } is documented as void.
                if (mayNeverReturn && !hasYields)
                {
                    paramTypeHint = "never";
                }
                else if ((!hasReturnExpressions || returnExpressions!.TrueForAll(x => x == null)) && !hasYields)
                {
                    //If signature doesn't have return expressions nor yields, it's void
                    paramTypeHint = TypeRefMask.VoidTypeName;
                }
                else if (locals != null)
                {
                    // When ReturnsStaticTag marks the element and analysis yields a single type,
                    // the block says static instead of the concrete class name.
                    if (tagReturns && returnType.IsSingleType && !hasYields)
                    {
                        paramTypeHint = "static";
                    }
                    else
                    {
                        var typed =
                            locals.TypeRefContext.ToPHPDocTypeName(returnType, routine.NamingCtx);
                        // The inferred name replaces the declared hint only when it is neither
                        // void nor the any-type.
                        if (typed != null && !returnType.IsVoidOrAnyType)
                            paramTypeHint = typed;
                    }
                }
                else if (hasYields)//It has yield expressions (generator)
                {
                    // Reached only without analysis; a declared return type on a generator is
                    // kept, and a missing one defaults to Generator shortened against the imports.
                    if (paramTypeHint == null)
                        paramTypeHint = NameUtils.SpecialNames.Generator.ToShortString(AliasKind.Type, routine.NamingCtx);
                }
                else if (paramTypeHint == null)
                    paramTypeHint = TypeRefMask.MixedTypeName;


            }

            // Null only when no return type was declared and nothing above set one; then no
            // @return line is written.
            if (paramTypeHint != null)
            {
                tags.Add(new PHPDocSnippetSetting.Tag("return", $"{snippet.Placeholder(paramTypeHint, "Function return type.")}" ?? ""));
            }

            //Add @param to doc comment
            snippet.AddTags(docStyle, tags);

            snippet.AddEnd();
        }

        /// <summary>
        /// True for the node kinds that can carry a generated block: routines, types, constants,
        /// fields and field lists, enum cases, hooked properties, namespaces, plain variable uses,
        /// global statements and define() calls.
        /// </summary>
        public static bool IsHandledElement(ILangElement? element)
        {
            return element is FunctionDecl || element is MethodDecl
                                           || element is TypeDecl
                                           || element is ConstantDecl
                                           || element is FieldDecl || element is FieldDeclList
                                           || element is EnumCaseDecl
                                           || element is PropertyDecl
                                           || element is NamespaceDecl
                                           || element is DirectVarUse || element is GlobalStmt
                                           || (element is LangElement langElement && langElement.IsDefineCall());
        }

        /// <summary>
        /// Builds the block for _resolver.Result, which must be non-null. Branches are tested in
        /// the order written on the node's runtime type, and the first match fills the snippet and
        /// sets docStyle; that kind's setting can then veto the whole edit. The output has tab
        /// stops for VS Code and is plain text for other clients.
        /// </summary>
        public TextEdit? GetTextEdit(IWorkspaceHost workspaceHost, ITextProjection projection, bool isVsCode)
        {
            // The cast assumes the resolved node came from a PhpSourceUnit, as it does when the
            // resolver ran inside TryCreateSnippet.
            var functionSourceUnit = (PhpSourceUnit)_resolver.Result.ContainingSourceUnit;

            //Template
            var pHPDocSetting = workspaceHost.PHPDocSetting;
            string? codeSummary = null;
            // The host is asked for a summary of the declaration's own text; when it supplies
            // none, each branch falls back to its default summary.
            if (functionSourceUnit.TextSnapshot != null)
            {
                workspaceHost.TryGetCodeSummary(functionSourceUnit.FilePath, functionSourceUnit.TextSnapshot.GetText(_resolver.Result.Span), out codeSummary);
            }

            var tryGetContainingElement = _resolver.Result;

            // A field or class constant is located through its containing element, so indentation
            // is read from where the whole declaration starts rather than from the name inside it.
            if (tryGetContainingElement is FieldDecl fieldDecl)
                tryGetContainingElement = fieldDecl.ContainingElement as LangElement;
            if (tryGetContainingElement is ClassConstantDecl constDecl)
                tryGetContainingElement = constDecl.ContainingElement as LangElement;

            //Map the current line into the original source layout
            var position = projection.TryMapToSource(tryGetContainingElement.Span.Start.ToPosition(functionSourceUnit.LineBreaks),
                    out var sourceLineSpan)
                ? sourceLineSpan.ToPosition(projection.SourceSnapshot)
                : default(Position);

            // When the start cannot be mapped back, the default Position is used for the
            // indentation lookup. A projection without a source snapshot is treated as an invalid
            // state.
            if (!projection.HasSourceSnapshot(out var snapshot))
                throw new InvalidOperationException("no source snapshot");

            //Respect indentation
            var snippetIndent = TextSnapExtensions.GetLineIndentationString(snapshot, position);

            // Lines are joined with '\n' on every platform; the indentation is added to each line
            // at render time.
            var snippet = new SnippetContent("\n") { Indentation = snippetIndent };
            PHPDocSnippetSetting? docStyle = null;
            //Based on the settings current doc line generate the appropriate PHPDoc documentation by appending the necessary @Parameters, @Return, etc.

            // Generate the snippet based on the type of tag it is currently being Resolved
            if (_resolver.Result is FunctionDecl function)
            {
                //Functions
                docStyle = pHPDocSetting.Function;
                // The routine view supplies the signature, return type and naming context that
                // BuildPHPDoc reads.
                var funcRoutine = RoutineFactory.CreateRoutine(function);

                // The FQN auto-import option switches parameter, return and @throws type names to
                // fully qualified form.
                BuildPHPDoc(snippet, funcRoutine, _project as IProjectContainer, docStyle, _resolver.ReturnExpressions, _resolver.ThrowEx, _resolver.Yields, codeSummary,
                    workspaceHost.Options.AutoImportDocBlock == AutoImportOption.FQN);
            }
            else if (_resolver.Result is MethodDecl method && method.ContainingType != null)
            {
                // Methods share the function doc style. A method with no containing type matches
                // none of the later branches either, so nothing is added to the block.
                docStyle = pHPDocSetting.Function;
                var methodRoutine = RoutineFactory.CreateRoutine(method);

                BuildPHPDoc(snippet, methodRoutine, _project as IProjectContainer, docStyle, _resolver.ReturnExpressions, _resolver.ThrowEx, _resolver.Yields, codeSummary,
                    workspaceHost.Options.AutoImportDocBlock == AutoImportOption.FQN);
            }
            else if (_resolver.Result is TypeDecl typeDecl)
            {
                //Classes
                docStyle = pHPDocSetting.Class;
                snippet.AddStart();

                // In single-line style no default title is written; a host-supplied summary is
                // still used.
                snippet.AddSummary(codeSummary ?? (docStyle?.SingleLine == true ? null : $"Summary of {typeDecl.Name.Name.Value}"), docStyle);
                snippet.AddTags(docStyle, Array.Empty<PHPDocSnippetSetting.Tag>());

                snippet.AddEnd();
            }
            else if (_resolver.Result is ConstantDecl constant)
            {
                //Global Constants
                //Variables
                docStyle = pHPDocSetting.Property;
                // The @var type comes from the initializer expression, and with no derivable name
                // the block has no tag. Class constants also reach this branch.
                var constTypeName = constant.Initializer.GetExpressionTypeName();

                snippet.AddStart();
                snippet.AddSummary(codeSummary ?? $"Summary of {constant.Name.Value}", docStyle);

                PHPDocSnippetSetting.Tag[] tags = Array.Empty<PHPDocSnippetSetting.Tag>();
                if (!string.IsNullOrEmpty(constTypeName)) tags = new PHPDocSnippetSetting.Tag[]
                {
                    new("var", $"{snippet.Placeholder(constTypeName, "Constant Type")}" ?? "")
                };
                snippet.AddTags(docStyle, tags);
                snippet.AddEnd();
            }
            else if (_resolver.Result.IsDefineCall())
            {
                //Define functions: define("FOO_bOO", true)
                //Variables
                docStyle = pHPDocSetting.Variable;

                // define() calls get only a summary, which defaults to the plain word Summary.
                snippet.AddStart();
                snippet.AddSummary(codeSummary ?? "Summary", docStyle);
                snippet.AddEnd();

            }
            else if (_resolver.Result is FieldDecl fldDecl)
            {
                //Class Properties - defined via the class keyword
                docStyle = pHPDocSetting.Property;
                // The declared type sits on the enclosing FieldDeclList; without one, the type is
                // derived from this field's initializer and may be null.
                var fieldDeclList = fldDecl.LookupContainingElement<FieldDeclList>();

                var type = fieldDeclList?.Type;
                //Sets the contained @var token before summary
                snippet.AddStart();
                snippet.AddSummary(codeSummary ?? (docStyle?.SingleLine == true ? null : $"Summary of {fldDecl.Name.Value}"), docStyle);
                snippet.AddTags(docStyle,
                    new PHPDocSnippetSetting.Tag("var", $"{snippet.Placeholder((type != null) ? type.ToPHPDocTypeName(false, fldDecl.GetNamingContext(), false) : fldDecl.Initializer?.GetExpressionTypeName(), "Property Type")}" ?? ""));
                snippet.AddEnd();
            }
            else if (_resolver.Result is PropertyDecl propertyDecl)
            {
                //Property with property hooks
                docStyle = pHPDocSetting.Property;

                // A declared type wins, then the initial value's type, then mixed.
                var propTypeName = propertyDecl.Type != null
                    ? propertyDecl.Type.ToPHPDocTypeName(false, propertyDecl.GetNamingContext(), false)
                    : propertyDecl.InitialValue?.GetExpressionTypeName() ?? Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc.MixedTypeName;

                snippet.AddStart();
                snippet.AddSummary(codeSummary ?? (docStyle?.SingleLine == true ? null : $"Summary of {propertyDecl.Name.Name.Value}"), docStyle);
                snippet.AddTags(docStyle, new PHPDocSnippetSetting.Tag("var", $"{snippet.Placeholder(propTypeName, "Property Type")}" ?? ""));
                snippet.AddEnd();
            }
            else if (_resolver.Result is EnumCaseDecl enumCaseDecl)
            {
                //Enum Case
                docStyle = pHPDocSetting.Property;

                // Enum cases get only a summary, with no tag.
                snippet.AddStart();
                snippet.AddSummary(codeSummary ?? (docStyle?.SingleLine == true ? null : $"Summary of {enumCaseDecl.Name.Name.Value}"), docStyle);
                snippet.AddEnd();

            }
            else if (_resolver.Result is NamespaceDecl namespaceDecl)
            {
                //Namespaces
                snippet.AddStart();
                // Namespaces pass no doc style, so no setting can override their summary or
                // disable them.
                snippet.AddSummary(codeSummary ?? $"Summary of namespace {namespaceDecl.QualifiedName.QualifiedName.NamespacePhpName}", null);
                snippet.AddEnd();
            }
            else if (_resolver.Result is DirectVarUse variables)
            {
                //Variables
                docStyle = pHPDocSetting.Variable;
                // An assigned plain variable gets @var mixed as an editable placeholder; no type
                // is inferred from the assigned value.
                snippet.AddStart();
                snippet.AddSummary(codeSummary ?? null, docStyle);
                snippet.AddTags(docStyle,
                    new PHPDocSnippetSetting.Tag("var",
                        $"{snippet.Placeholder(TypeRefMask.MixedTypeName, Resources.Resources.PhpDocVarTypeHint)}" ?? ""));
                snippet.AddEnd();
            }
            else if (_resolver.Result is GlobalStmt gStatement)
            {
                //Global variables
                docStyle = pHPDocSetting.Variable;
                snippet.AddStart();
                snippet.AddSummary(codeSummary ?? null, docStyle);
                // Writes one @global tag per plain variable in the statement, with the name after
                // $$. For global $db the line reads @global ${1:mixed} $$db, which VS Code output
                // turns into \$db and plain output into $db.
                snippet.AddTags(docStyle,
                    gStatement.VarList.OfType<DirectVarUse>().Select(gvar => new PHPDocSnippetSetting.Tag("global", $"{snippet.Placeholder(TypeRefMask.MixedTypeName, Resources.Resources.PhpDocVarTypeHint)} $${gvar.VarName.Value}")));
                snippet.AddEnd();
            }

            //handle disable
            if (docStyle != null && !docStyle.Enable)
                return null;

            //doc style is required to determine if is in single line or multiline
            var singleLine = docStyle?.SingleLine == true;

            // A disabled setting has already returned null at this point, after the content was
            // built. Single-line rendering applies only when the kind's setting asks for it, so
            // namespaces always render multi-line. The edit replaces the whole typed line with the
            // block plus a trailing '\n'.
            var value = (isVsCode)
                ? snippet.GetVsCodeSnippet(singleLine)//Setup a snippet for VSCode
                : snippet.ToString(singleLine);//Setup a snippet for IDEs (such as VS)

            //Create a valid diff for TextChanges
            return new TextEdit(projection.MapToSourceDocumentRange(_lineSpan), $"{value}{'\n'}");
        }

        /// <summary>
        /// Walks the parsed snippet and records the handled declaration starting on the given line.
        /// Along the way it collects the returns and throws of that routine's own body, and the
        /// yields seen during the visit.
        /// </summary>
        internal class DeclarationResolver : TreeVisitor
        {
            /// <summary>
            /// Span of the line after the blanked line, in parse coordinates. A declaration must
            /// start inside it to match, while the broader intersection test decides whether to
            /// descend.
            /// </summary>
            private readonly Span _linespan;
            /// <summary>Whether the visitor is inside the body of the <see cref="Result"/> routine.</summary>
            private bool _inResultRoutine;
            private TypeDecl? _typeDeclCtx;
            private TypeDecl TypeDeclCtx { set => _typeDeclCtx = value; }


            /// <summary>
            /// The last matching node visited wins; null when nothing on the line matches, in which
            /// case no edit is produced.
            /// </summary>
            public LangElement? Result { get; private set; }

            /// <summary>
            /// When visiting a function, this method ensures that all the return statements are added to this list.
            /// </summary>
            public List<Expression>? ReturnExpressions { get; private set; }
            /// <summary>
            /// Throw expressions in the Result routine's own body, excluding closures; null when
            /// there are none.
            /// </summary>
            public List<ThrowEx>? ThrowEx { get; private set; }

            /// <summary>
            /// Filled by every yield visited regardless of the containing routine, and not reset
            /// when Result changes.
            /// </summary>
            public List<IYieldLikeEx>? Yields { get; private set; }

            public DeclarationResolver(Span linespan)
            {
                _linespan = linespan;
            }

            /// <summary>
            /// Uses intersection rather than containment, so a node that only overlaps the line,
            /// such as a class whose body spans it, still counts as in position.
            /// </summary>
            private bool IsInPosition(Span element)
            {
                return _linespan.IntersectsWith(element);
            }

            public override void VisitTypeDecl(TypeDecl x)
            {
                if (!IsInPosition(x.Span)) return;
                // A class starting on the line becomes the result and its members are not visited;
                // otherwise the walk continues into the body to find a member there.
                if (_linespan.Contains(x.Span.Start))
                {
                    Result = x;
                    return;
                }
                //To track where the stmt is declared so we know where to add the docblock if it's missing
                TypeDeclCtx = x;

                base.VisitTypeDecl(x);
            }

            public override void VisitMethodDecl(MethodDecl x)
            {
                // A method also matches when its first attribute group starts on the line, so a
                // block typed above #[...] still documents the method.
                var attributeGroups = x.GetAttributes();
                // The flag is saved here and restored on exit, so a nested declaration does not
                // leave it set for the sibling code that follows.
                var outer = _inResultRoutine;
                _inResultRoutine = _linespan.Contains(x.Span.Start) || (attributeGroups.Count > 0 && _linespan.Contains(attributeGroups[0].Span.Start));
                if (_inResultRoutine)
                {
                    Result = x;
                    // Lists from an earlier match are dropped so that only this routine's returns
                    // and throws remain.
                    ReturnExpressions = null;
                    ThrowEx = null;
                }

                // The body is walked only when the method touches the line; returns and throws are
                // recorded during this walk.
                if (IsInPosition(x.Span))
                    base.VisitMethodDecl(x);
                _inResultRoutine = outer;
            }

            public override void VisitFunctionDecl(FunctionDecl x)
            {
                // Unlike methods, functions that don't touch the line are skipped entirely, and
                // attributes are not considered when matching.
                if (!IsInPosition(x.Span)) return;
                var outer = _inResultRoutine;
                _inResultRoutine = _linespan.Contains(x.Span.Start);
                if (_inResultRoutine)
                {
                    Result = x;
                    ReturnExpressions = null;
                    ThrowEx = null;
                }

                base.VisitFunctionDecl(x);
                _inResultRoutine = outer;
            }

            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                var outer = _inResultRoutine;
                // Closures and arrow functions start with the flag cleared, so a return inside
                // them is not counted for the enclosing routine; their yields are still recorded.
                _inResultRoutine = false;
                base.VisitLambdaFunctionExpr(x);
                _inResultRoutine = outer;
            }

            public override void VisitJumpStmt(JumpStmt x)
            {
                // A bare return; adds a null entry, which BuildPHPDoc reads as no return value.
                // The statement's children are not visited.
                if (x.Type == JumpStmt.Types.Return && _inResultRoutine)
                {
                    (ReturnExpressions ??= new()).Add(x.Expression);
                }
            }

            public override void VisitThrowEx(ThrowEx x)
            {
                if (_inResultRoutine)
                    (ThrowEx ??= new()).Add(x);
                // The base visit continues into the thrown expression, where nested throws may
                // also be recorded.
                base.VisitThrowEx(x);
            }

            public override void VisitYieldEx(YieldEx x)
            {
                // The yield's child expressions are not visited.
                Yields ??= new();
                Yields.Add(x);
            }

            public override void VisitYieldFromEx(YieldFromEx x)
            {
                Yields ??= new();
                Yields.Add(x);
            }

            public override void VisitFieldDecl(FieldDecl x)
            {
                // Position is judged by the enclosing declaration list, so in public int $a, $b;
                // each field shares the list's start and matches.
                var decList = x.ContainingElement;
                if (!IsInPosition(decList.Span)) return;
                if (_linespan.Contains(decList.Span.Start))
                {
                    Result = x;
                }
            }

            public override void VisitPropertyDecl(PropertyDecl x)
            {
                // A hooked property starting on the line ends the walk here; otherwise the base
                // visit continues into it.
                if (_linespan.Contains(x.Span.Start))
                {
                    Result = x;
                    return;
                }
                base.VisitPropertyDecl(x);
            }

            public override void VisitExpressionStmt(ExpressionStmt x)
            {
                if (_linespan.Contains(x.Span.Start))
                {
                    // Matches only an assignment whose target is a plain variable with no
                    // IsMemberOf, such as $x = 1;. The walk still descends afterwards, so a match
                    // further in can replace this one.
                    if (x.Expression is AssignEx { LValue: DirectVarUse
                        {
                            IsMemberOf: null
                        } lValue })
                    {
                        Result = lValue;
                    }
                }

                base.VisitExpressionStmt(x);
            }

            public override void VisitGlobalStmt(GlobalStmt x)
            {
                // Global statements are not descended into; their variables are read later from
                // VarList.
                if (_linespan.Contains(x.Span.Start))
                {
                    Result = x;
                }
            }

            public override void VisitGlobalConstantDecl(GlobalConstantDecl x)
            {
                // Global and class constants share the single check in VisitConstantDecl.
                VisitConstantDecl(x);
            }

            public override void VisitClassConstantDecl(ClassConstantDecl x)
            {
                VisitConstantDecl(x);
            }

            public override void VisitConstantDecl(ConstantDecl x)
            {
                // As with fields, the containing list's span decides position, so const A = 1, B =
                // 2; matches each constant.
                var constList = x.ContainingElement;
                if (!IsInPosition(constList.Span)) return;
                if (_linespan.Contains(constList.Span.Start))
                {
                    Result = x;
                }
            }

            public override void VisitEnumCaseDecl(EnumCaseDecl x)
            {
                if (_linespan.Contains(x.Span.Start))
                {
                    Result = x;
                }
            }

            //define("xxx", xx)
            public override void VisitDirectFcnCall(DirectFcnCall x)
            {
                if (!IsInPosition(x.Span)) return;
                // Only define() calls matter, and their children are not visited, so calls nested
                // in arguments are ignored.
                if (x.IsDefineCall())
                {
                    if (_linespan.Contains(x.Span.Start))
                    {
                        Result = x;
                    }
                }
            }

            public override void VisitNamespaceDecl(NamespaceDecl x)
            {
                // A namespace starting on the line wins over anything inside it; otherwise its
                // members are visited.
                if (_linespan.Contains(x.Span.Start))
                {
                    Result = x;
                    return;
                }

                base.VisitNamespaceDecl(x);
            }

            /// <summary>
            /// Returning without a base visit skips everything inside a declare statement,
            /// including any block body.
            /// </summary>
            public override void VisitDeclareStmt(DeclareStmt x)
            {
                //Do not analyze declare stmt
                return;
            }
        }

        /// <summary>
        /// Accumulates doc comment lines with placeholders in VS Code snippet syntax, then renders
        /// them with indentation. Placeholder numbers are shared across the whole block, so they
        /// must be requested in output order.
        /// </summary>
        internal sealed class SnippetContent
        {
            private readonly string _newline;
            private readonly StringBuilder _content = new StringBuilder(128);
            private string? _indent;

            //Indentation string to appear before the text.
            public string Indentation { set => _indent = value; }

            //Number of placeholders inserted into snippet
            private int _placeholderID = 0;

            public SnippetContent(string newline)
            {
                _newline = newline;
            }

            //Used for VS Code Snippets: https://code.visualstudio.com/docs/editor/userdefinedsnippets
            public string Placeholder(string value, string? docsTitle = null)
            {
                // Numbers start at 1 and rise with each call, so int then mixed give ${1:int} and
                // ${2:mixed}; the order of calls becomes the tab order.
                return $"${{{++_placeholderID}:{value}}}";
            }

            private string Indent(string text, bool isSingleLine = false)
            {
                // Pooled builder; GetStringAndFree hands it back to the pool, so it must not be
                // touched after that call.
                var tmp = ObjectPool.StringBuilderPool.Allocate();

                if (isSingleLine)
                {
                    tmp.Append(_indent);
                }

                foreach (var line in text.AsSpan().SplitLines())
                {
                    if (isSingleLine)
                    {
                        // The closing line is only trimmed of leading spaces, because also
                        // stripping asterisks would reduce it to a lone slash.
                        var prefixedCompiled = line.Equals(" */", StringComparison.Ordinal)
                            ? line.TrimStart()
                            : line.TrimStart(" \t*".AsSpan()).TrimEnd();

                        tmp.Append(prefixedCompiled);
                        tmp.Append(' ');
                    }
                    else
                    {
                        //Apply indentation and append proper newline
                        tmp.Append(_indent);
                        tmp.Append(line.TrimEnd());
                        tmp.Append(_newline);
                    }
                }

                // Drops the final newline or separator space so that the caller decides what
                // follows.
                tmp.TrimEnd();

                return ObjectPool.StringBuilderPool.GetStringAndFree(tmp);
            }

            public void AddSummary(string? codeSummary, PHPDocSnippetSetting? docSnippetSetting)
            {
                // A configured summary placeholder overrides both summaries: an empty string
                // suppresses the line and any other text is written literally, without a tab stop.
                // Without one, a non-null summary becomes the next placeholder and a null summary
                // writes nothing.
                var overrideSummary = docSnippetSetting?.SummaryPlaceHolder;
                if (overrideSummary != null)
                {
                    if (string.IsNullOrEmpty(overrideSummary))
                        return;
                    _content.AppendLine($" * {overrideSummary}");
                }
                else if (codeSummary != null)
                {
                    _content.AppendLine($" * {Placeholder(codeSummary)}");
                }
            }

            /// <summary>
            /// Adds a new tag to <see cref="_content"/>
            /// eg: @param: &lt;type&gt;
            /// </summary>
            /// <param name="tag"></param>
            public void AddTag(PHPDocSnippetSetting.Tag tag)
            {
                // Disabled or unnamed tags are dropped. The space after the name appears only when
                // there is a value, so a valueless tag renders as * @name.
                if (!tag.IsEnabled || string.IsNullOrEmpty(tag.Name))
                    return;

                _content.AppendLine($" * @{tag.Name}{(string.IsNullOrEmpty(tag.Value) ? "" : " ")}{tag.Value}");
            }

            public void AddStart()
            {
                _content.AppendLine("/**");
            }

            /// <summary>
            /// Adds the end to styled docBlock ("*/")
            /// </summary>
            public void AddEnd()
            {
                _content.AppendLine(" */");
            }

            public void AddLine(string content)
            {
                _content.AppendLine(content);
            }

            /// <summary>
            /// Converts the current snippet to a valid VSCode, also applying the respective indentation
            /// </summary>
            /// <returns></returns>
            public string GetVsCodeSnippet(bool isSingleLine = false)
            {
                // An empty block yields an empty string without the final tab stop; otherwise $0
                // is appended to mark where the cursor lands after the last placeholder.
                if (_content.Length == 0)
                    return string.Empty;

                //VSCodeSnippet doesn't understand the escaped `$$` as the placeholder, so we should replace that beforehand.
                //$ used to denote variables, $$ is used to escape $
                return Indent(_content.ToString().Replace("$$",
                    "\\$"), isSingleLine) + "$0";
            }

            /// <summary>
            /// Regular IDEs like VS should not have the VS Snippets placeholders
            /// </summary>
            public string ToString(bool isSingleLine)
            {
                //Regular IDEs like VS have no support for placeholders so we need to strip them.
                var compiled = _content.ToString().Replace("$$", "$").Replace("\\$", "$");
                // $$ and \$ are both reduced to a single $ first; then, if any placeholder was
                // issued, each ${n:value} is replaced by its value, so ${1:int} \$x becomes int
                // $x.
                if (_placeholderID > 0)
                    compiled = Regex.Replace(compiled, @"\${[0-9]+:([^}]*)}", match =>
                        match.Groups[1].Value, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

                return Indent(compiled, isSingleLine);
            }

            public override string ToString()
            {
                // Plain multi-line rendering.
                return ToString(false);
            }
        }
    }
}
