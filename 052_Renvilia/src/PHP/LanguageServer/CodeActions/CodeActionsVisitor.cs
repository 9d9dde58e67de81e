/*
 * Walks a PHP file's syntax tree to build the code actions offered for a requested line and
 * selection. Structural elements such as declarations, statements and use statements are tested
 * against the line span. Class names, function names and doc-comment type names are tested against
 * the selection span. While walking, the visitor either adds actions to the shared CodeActionsBag
 * at once or records state: candidate fields, use statements on the line, a span for a doc-block
 * action, and pending import edits. Visit must be called to run the walk; afterwards it turns that
 * recorded state into getter/setter, organize-uses, add-doc-block and "import all" actions.
 */
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.LanguageServer.Commands;
using Renvilia.PHP.LanguageServer.Resources;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using AliasKind = Renvilia.PHP.Syntax.AliasKind;
using TextEdit = Renvilia.LanguageServer.Protocol.TextEdit;

namespace Renvilia.PHP.LanguageServer.CodeActions
{
    /// <summary>
    /// Visits all nodes within a source file spanned by desired <see cref="Span"/>.
    /// Generates suitable code actions (mainly refactor ones) like adding new phpdoc comments.
    /// </summary>
    class CodeActionsVisitor : TreeVisitor, ITypeNameFactory<TVoid, Span>
    {
        /// <summary>
        /// Source unit of the bag's file, used for projection, text mapping and line breaks; the
        /// constructor throws when the file has none.
        /// </summary>
        readonly PhpSourceUnit _unit;

        ServerOptions _options => _bag.Options;
        IProjectContainer Project => _bag.Project;
        IFileInfo File => _bag.File;

        /// <summary>
        /// Span of the requested line; declarations, statements and use statements are only offered
        /// actions, or walked into, when they intersect it.
        /// </summary>
        readonly Span _lineSpan;
        /// <summary>
        /// Span of the selection; only class references, function calls and doc-comment type names
        /// are checked against it.
        /// </summary>
        readonly Span _selectionSpan;
        readonly CodeActionsBag _bag;

        /// <summary>
        /// Filled during the walk, then read by Visit; each list stays null until something is
        /// added, so a non-null list is never empty.
        /// </summary>
        List<ImplementGetterSetter.FieldDesc> _fieldsInRange;
        List<UseStatement> _usesInSpan;
        /// <summary>
        /// Target span of the add-doc-block action; whichever visit method writes it last decides
        /// the span, and Span.Invalid means no such action is offered.
        /// </summary>
        Span _addDocBlockCodeActionSpan = Span.Invalid;
        /// <summary>
        /// Doc block whose entries are being parsed, so the type-name callback can use it as the
        /// containing element for the naming-context lookup; null outside VisitPHPDocBlock.
        /// </summary>
        IDocBlock _current_docblock;
        List<ImportInfo> _importsInSpan;

        /// <summary>
        /// Records one offered import or name rewrite so Visit can merge several of them into a
        /// single "import all" action. UseEdit is null when the name is already aliased and only
        /// the written name needs rewriting.
        /// </summary>
        readonly struct ImportInfo
        {
            public readonly AliasKind Kind;
            public readonly QualifiedName ClassName;
            public readonly TextEdit UseEdit;
            public readonly TextEdit ClassNameEdit;
            public readonly Renvilia.PHP.Syntax.NamingContext Naming;
            public ImportInfo(AliasKind kind, QualifiedName className, TextEdit useEdit, TextEdit classNameEdit, Renvilia.PHP.Syntax.NamingContext naming)
            {
                Kind = kind;
                ClassName = className;
                UseEdit = useEdit;
                ClassNameEdit = classNameEdit;
                Naming = naming;
            }
        }

        public CodeActionsVisitor(CodeActionsBag bag, Span lineSpan, Span selectionSpan)
        {
            _lineSpan = lineSpan;
            _selectionSpan = selectionSpan;
            _bag = bag;
            // Fails early with ArgumentNullException, so every later use of _unit can assume a
            // source unit exists.
            _unit = bag.File.GetSourceUnit() ?? throw new ArgumentNullException("SourceUnit");
        }

        /// <summary>
        /// Runs the walk first, because each block below only reads the lists and span that the
        /// walk fills. Returns the visitor itself.
        /// </summary>
        public CodeActionsVisitor Visit()
        {
            VisitGlobalCode(File.Ast);

            // A non-null list means at least one private or protected field, or promoted
            // constructor property, was found on the line.
            if (_fieldsInRange != null && _bag.IsAllowedKind(CodeActionKind.Refactor))
            {
                // multiple fields declared in single declaration statement:
                _bag.AddRange(ImplementGetterSetter.Instance.Create(_options, File, _fieldsInRange).Select(command => new CodeAction(command)
                {
                    kind = CodeActionKind.Refactor,
                }));
            }

            if (_usesInSpan != null)
            {
                // Format settings and sort flags are resolved once and shared by every use group
                // in this file.
                var flags = _options.ResolveSortUsesFlags(_options.GetFormatSettings(null, File), File, false, true);

                // remove unused use statements
                RefactoringFactory.TryGetRemoveUnusedUsesCodeAction(File.Ast, flags, out ISortUsesCodeAction codeAction, out var intersectingUseSpan);

                // Use statements on the line are grouped by their containing element, so each
                // container yields its own organize-uses actions. The bounds of each group are
                // taken from all use statements in the container, not only those on the line.
                var useGroups = _usesInSpan.GroupBy(stmt => stmt.ContainingElement);

                foreach (var group in useGroups)
                {
                    var containingUseStmts = group.Key.ElementsOfType<UseStatement>().ToList();
                    int groupStart = containingUseStmts.Min(stmt => stmt.Span.Start);
                    int groupEnd = containingUseStmts.Max(stmt => stmt.Span.End);

                    // True only when the remove-unused-uses computation produced a valid span that
                    // overlaps this group's bounds.
                    bool intersects = intersectingUseSpan.IsValid && intersectingUseSpan.OverlapsWith(Span.FromBounds(groupStart, groupEnd));

                    // Do not include code action if group is not in document.
                    if (_unit.Code.Projection.TryMapToSource(groupStart, out var _, false))
                    {
                        if (_bag.IsRequestingOrganizeImports(out var onlySorting, out var onlyRemoving, out var kind))
                        {
                            // The three flags are mutually exclusive. Only sorting requested sets
                            // the first, only removing sets the second, both set the third, and
                            // neither leaves all three false.
                            _bag.AddRange(OrganizeUses.Instance.Create(File, !onlyRemoving && onlySorting, onlyRemoving && !onlySorting, onlyRemoving && onlySorting, groupEnd).Select(command => new CodeAction(command)
                            {
                                kind = kind,
                            }));
                        }
                        else if (!_bag.IsRequestingFixAll())
                        {
                            // For a quick fix, sorting is offered when the group holds more than
                            // one use statement, and removal when unused uses overlap it. Example:
                            // three uses, one of them unused, gives true, true, true. A single
                            // unused use gives false, true, false.
                            _bag.AddRange(OrganizeUses.Instance.Create(File, containingUseStmts.Count > 1, intersects, containingUseStmts.Count > 1 && intersects, groupEnd).Select(command => new CodeAction(command)
                            {
                                kind = CodeActionKind.QuickFix,
                                Info = command.arguments?.Length > 0 && command.arguments[0] is string actionId && KnownCodeActions.TryGetCodeActionById(actionId, out var info) ? info : default
                            }));
                        }
                    }
                }
            }

            if (_addDocBlockCodeActionSpan.IsValid && _bag.IsAllowedKind(CodeActionKind.Refactor))
            {
                Add(new CodeAction(AddDocBlockCommand.Instance.Create(File, _addDocBlockCodeActionSpan)), CodeActionKind.Refactor);
            }

            // Needs at least two recorded imports; with only one, the individual action already
            // covers the case.
            if (_importsInSpan is {Count: > 1} && _bag.IsAllowedKind(CodeActionKind.Refactor))
            {
                // Capacity of two per import, because each import contributes at most a use edit
                // and a name edit.
                ValueList<TextEdit> edits = new ValueList<TextEdit>(_importsInSpan.Count * 2);
                int classNameEditsCount = 0;
                // Imports of the same kind and name under the same naming context share one group,
                // so the use statement is inserted once.
                foreach (var grp in _importsInSpan.GroupBy(info => (info.Kind, info.ClassName, info.Naming)))
                {
                    TextEdit useEdit = null;
                    // Keeps the first non-null use edit in the group and stops there. Example:
                    // three imports of one function where two carry use edits yields a single use
                    // edit.
                    foreach (var ch in grp)
                    {
                        useEdit = useEdit ?? ch.UseEdit;
                        if (useEdit is not null)
                        {
                            break;
                        }
                    }

                    if (useEdit is not null)
                    {
                        edits.Add(useEdit);
                    }

                    // Every name rewrite in the group is kept, even though only one use edit is
                    // emitted for it.
                    foreach (var importInfo in grp)
                    {
                        if (importInfo.ClassNameEdit is not null)
                        {
                            edits.Add(importInfo.ClassNameEdit);
                            classNameEditsCount++;
                        }
                    }
                }

                // Offered only when at least two names would be rewritten; otherwise the combined
                // action would add nothing over the single ones.
                if (classNameEditsCount > 1)
                {
                    Add(new CodeAction(
                        Resources.Resources.ImportAllCodeAction,
                        _bag.Uri.Uri,
                        edits.ToArray()
                    )
                    {
                        Info = KnownCodeActions.ImportAll,
                    }, CodeActionKind.Refactor);
                }
            }

            return this;
        }

        /// <summary>
        /// Line checks apply to structural elements, while selection checks apply to names; the two
        /// spans can differ.
        /// </summary>
        bool IntersectsLine(LangElement element) => IntersectsLine(element.Span);
        bool IntersectsLine(Span span) => span.IntersectsWith(_lineSpan);
        bool IntersectsSelection(Span span) => span.IntersectsWith(_selectionSpan);

        protected void Add(CodeAction action, string kind = null)
        {
            // Precedence of kinds: the explicit argument, then the kind already on the action,
            // then QuickFix.
            action.kind = kind ?? action.kind ?? CodeActionKind.QuickFix;
            _bag.Add(action);
        }

        void AddImportInfo(ImportInfo info)
        {
            _importsInSpan ??= new List<ImportInfo>();
            _importsInSpan.Add(info);
        }

        #region AST Walking

        /// <summary>
        /// When the declaration misses the line, its body is skipped but its doc comment is still
        /// visited; VisitPHPDocBlock checks that block's own span against the line.
        /// </summary>
        public override void VisitFunctionDecl(FunctionDecl decl)
        {
            if (IntersectsLine(decl))
            {
                // Only the heading, not the body, triggers the doc-block offer, so a cursor inside
                // the function body does not ask for a doc comment.
                if (IntersectsLine(decl.HeadingSpan) && decl.PHPDoc == null)
                {
                    // declaration is selected, but no phpdoc exists, offer to add one
                    _addDocBlockCodeActionSpan = _lineSpan;
                }

                base.VisitFunctionDecl(decl);
            }
            else
            {
                VisitElement(decl.PHPDoc);
            }
        }

        /// <summary>
        /// Same pattern as VisitFunctionDecl: the heading on the line with no doc comment sets the
        /// doc-block span, the body is walked only when the method intersects the line, and
        /// otherwise only its doc comment is visited.
        /// </summary>
        public override void VisitMethodDecl(MethodDecl decl)
        {
            if (IntersectsLine(decl))
            {
                if (IntersectsLine(decl.HeadingSpan) && decl.PHPDoc == null)
                {
                    // declaration is selected, but no phpdoc exists, offer to add one
                    _addDocBlockCodeActionSpan = _lineSpan;
                }

                base.VisitMethodDecl(decl);
            }
            else
            {
                VisitElement(decl.PHPDoc);
            }
        }

        public override void VisitTypeDecl(TypeDecl decl)
        {
            if (IntersectsLine(decl))
            {
                if (IntersectsLine(decl.HeadingSpan))
                {
                    // owner name is selected
                    if (_bag.IsAllowedKind(CodeActionKind.Refactor) && !decl.Members.Any(m => m is MethodDecl md && md.Name.Name.IsConstructName))
                    {
                        // if it has no constructor yet
                        _bag.AddRange(ImplementCtor.Instance.Create(decl).Select(command => new CodeAction(command)
                        {
                            kind = CodeActionKind.Refactor,
                        }));
                    }

                    // Requires a base class and the client's implementOverrides capability. The
                    // command receives the type's qualified name as a string.
                    if (_bag.IsAllowedKind(CodeActionKind.Refactor) && decl.BaseClass is not null && CustomClientCapabilities.Has(_bag.LanguageServer, CustomClientCapabilities.implementOverrides))
                    {
                        // Show "Override Methods" command:
                        _bag.Add(new CodeAction(new Command("Override Methods", "phptools.implementOverrides", new object[]
                        {
                            decl.QualifiedName.ToString()
                        })));
                    }

                    // if no phpdoc exists, offer to add one
                    if (decl.PHPDoc == null)
                    {
                        _addDocBlockCodeActionSpan = _lineSpan;
                    }

                    // extract interface refactor
                    if (_bag.IsAllowedKind(CodeActionKind.Refactor) && !_bag.IsRequestingOrganizeImportsOnly())
                    {
                        // Skipped when only organize-imports actions are requested.
                        if (ExtractInterfaceCodeAction.TryCreate(decl, _bag.File.GetTextDocument(), out var codeAction))
                        {
                            _bag.Add(codeAction);
                        }
                    }
                }

                // Members are walked before the check below so that check can overwrite any
                // doc-block span the members set.
                base.VisitTypeDecl(decl);

                // When the heading is on a single-line request and some handled member lacks a doc
                // comment, the doc-block span widens to the whole type declaration. This replaces
                // the line span set earlier.
                if (IntersectsLine(decl.HeadingSpan) &&
                    SpanUtils.IsSingleLine(_lineSpan, _unit.LineBreaks) &&
                    decl.Members.Any(m => m.GetPHPDoc() == null && PHPDocSnippet.IsHandledElement(m)))
                {
                    // add type member in non-multiline class declaration
                    _addDocBlockCodeActionSpan = decl.Span;
                }
            }
            else
            {
                VisitElement(decl.PHPDoc);
            }
        }

        /// <summary>
        /// Nodes that miss the line are not descended into, so name checks in their children never
        /// run.
        /// </summary>
        public override void VisitPHPDocStmt(PHPDocStmt stmt)
        {
            if (IntersectsLine(stmt))
            {
                base.VisitPHPDocStmt(stmt); // var tag?
            }
        }

        public override void VisitExpressionStmt(ExpressionStmt stmt)
        {
            if (IntersectsLine(stmt))
            {
                base.VisitExpressionStmt(stmt);
            }
        }

        public override void VisitBlockStmt(BlockStmt stmt)
        {
            if (IntersectsLine(stmt))
            {
                base.VisitBlockStmt(stmt);
            }
        }

        /// <summary>
        /// A field list with no doc comment on the line offers the doc-block action for the
        /// requested line.
        /// </summary>
        public override void VisitFieldDeclList(FieldDeclList list)
        {
            if (IntersectsLine(list))
            {
                if (list.PHPDoc == null)
                {
                    _addDocBlockCodeActionSpan = _lineSpan;
                }

                base.VisitFieldDeclList(list);
            }
        }

        public override void VisitPropertyDecl(PropertyDecl decl)
        {
            if (IntersectsLine(decl))
            {
                if (decl.PHPDoc == null)
                {
                    _addDocBlockCodeActionSpan = _lineSpan;
                }

                base.VisitPropertyDecl(decl);
            }
        }

        /// <summary>
        /// Base visiting runs first; the field is recorded afterwards only if its list is private
        /// or protected.
        /// </summary>
        public override void VisitFieldDecl(FieldDecl field)
        {
            base.VisitFieldDecl(field);

            if (field.ContainingElement is FieldDeclList list &&
                (list.Modifiers & (PhpMemberAttributes.Private | PhpMemberAttributes.Protected)) != 0)
            {
                // && binds tighter than ||, so a field qualifies when it is on the line itself, or
                // when its list is on the line and declares exactly one field. Example: with two
                // fields split across lines, only the field on the requested line is recorded.
                if (IntersectsLine(field) || IntersectsLine(list) && list.Fields.Count == 1)
                {
                    // field is selected or its the only one declared in statement:
                    (_fieldsInRange ??= new List<ImplementGetterSetter.FieldDesc>()).Add(ImplementGetterSetter.FieldDesc.From(field));
                }
            }
        }

        public override void VisitFormalParam(FormalParam param)
        {
            // Constructor-promoted parameters count as fields for getters and setters when they
            // carry a visibility flag and are on the line.
            if (param.IsConstructorProperty && param.ConstructorPropertyFlags.Visibility() != 0 && IntersectsLine(param))
            {
                // property constructor declared in ctor arg anchor requested:
                (_fieldsInRange ??= new List<ImplementGetterSetter.FieldDesc>()).Add(ImplementGetterSetter.FieldDesc.From(param));
            }

            base.VisitFormalParam(param);
        }

        /// <summary>
        /// Only the original type as written is visited, so names are checked against the text in
        /// the source.
        /// </summary>
        public override void VisitTranslatedTypeRef(TranslatedTypeRef translated)
        {
            translated.OriginalType.VisitMe(this);
        }

        public override void VisitClassTypeRef(ClassTypeRef classRef)
        {
            // The naming context is looked up from the element holding the whole type reference,
            // such as a union, rather than from the class reference itself.
            if (IntersectsSelection(classRef.Span))
            {
                var typeRef = (classRef.ContainingElement as TypeRef) ?? classRef; // union or other type ref kind
                VisitQualifiedName(typeRef.ContainingElement, classRef.ClassName, classRef.Span, AliasKind.Type);
                base.VisitClassTypeRef(classRef);
            }
        }

        public override void VisitDirectFcnCall(DirectFcnCall call)
        {
            // Only calls with no IsMemberOf and a valid span are handled. The name is used as
            // originally written, together with the span of the full name.
            if (call.IsMemberOf == null && call.Span.IsValid && IntersectsSelection(call.Span))
            {
                VisitQualifiedName(call.ContainingElement, call.FullName.OriginalName, call.FullName.Span, AliasKind.Function);
                base.VisitDirectFcnCall(call);
            }
        }

        /// <summary>
        /// Chooses the actions for one written name. A fully qualified name whose alias already
        /// resolves to it gets a rewrite to its short name. A fully qualified function or constant
        /// gets a use statement plus rewrite. A fully qualified class gets a use statement and a
        /// casing correction. A simple name is handed to CodeActionsResolver.
        /// </summary>
        private void VisitQualifiedName(ILangElement containingElement, QualifiedName name, Span span, AliasKind kind)
        {
            if (!IntersectsSelection(span))
            {
                return;
            }

            if (name.IsFullyQualifiedName)
            {
                // Check if the fully qualified name could be simplified by removing the leading backslash
                NamingContext naming = NameUtils.GetNamingContext(containingElement);
                // The alias found for the name's last part must equal the whole written name, so
                // the rewrite keeps the name pointing at the same symbol.
                if (naming is not null && naming.TryGetAlias(name.Name, kind, out var existingAlias) && existingAlias == name)
                {
                    var removeBackslashEdit = new TextEdit(_unit.TextMapping.MapToSourceRange(span), name.Name.Value);
                    Add(
                        new CodeAction(
                            name.Name.Value,
                            _bag.Uri.Uri,
                            new[] { removeBackslashEdit }
                        ),
                        CodeActionKind.Refactor
                    );
                    // No use edit is recorded, since the alias already exists; only the rewrite
                    // takes part in "import all".
                    AddImportInfo(new ImportInfo(kind, name, null, removeBackslashEdit, naming));
                }
                else if (naming is not null && kind != AliasKind.Type)
                {
                    if (_bag.IsAllowedKind(CodeActionKind.Refactor))
                    {
                        // The use edit may be null, in which case neither the action nor the
                        // import info is added.
                        var useStatement = CodeActionsHelper.UseStatementEdit(_unit.Projection, Project, File, span.Start, name, kind, _bag.Options.SortUsesFlags);
                        if (useStatement is not null)
                        {
                            var removeBackslashEdit = new TextEdit(_unit.TextMapping.MapToSourceRange(span), name.Name.Value);
                            var codeAction = new CodeAction(
                                $"use {SyntaxFacts.GetAliasKindText(kind)} {name}",
                                _bag.Uri.Uri,
                                new[] { useStatement, removeBackslashEdit }
                            )
                            {
                                Info = kind switch
                                {
                                    AliasKind.Function => KnownCodeActions.ImportFunction,
                                    AliasKind.Constant => KnownCodeActions.ImportConstant,
                                    AliasKind.Type => KnownCodeActions.ImportClass,
                                    _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
                                }
                            };
                            Add(
                                codeAction,
                                CodeActionKind.Refactor
                            );
                            AddImportInfo(new ImportInfo(kind, name, useStatement, removeBackslashEdit, naming));
                        }
                    }
                }
                else if (kind == AliasKind.Type)
                {
                    // The project's class table supplies the declared qualified name; when the
                    // class is unknown, the written name is used as it stands.
                    var qname = Project.Tables.GetClass(name);
                    var typeName = qname is null ? name : qname.QualifiedName;
                    // No use statement is offered for a class that the file itself contains.
                    if (
                        _bag.IsAllowedKind(CodeActionKind.Refactor) &&
                        !NodeUtils.ContainsClass(File, typeName)
                    )
                    {
                        var useStatement = CodeActionsHelper.UseStatementEdit(_unit.Projection, Project, File, span.Start, typeName, kind, _bag.Options.SortUsesFlags);
                        if (useStatement is not null)
                        {
                            var removeBackslashEdit = new TextEdit(_unit.TextMapping.MapToSourceRange(span), typeName.Name.Value);
                            Add(
                                new CodeAction(
                                    $"use {typeName.ToString()}",
                                    _bag.Uri.Uri,
                                    new[] { useStatement, removeBackslashEdit }
                                )
                                {
                                    Info = KnownCodeActions.ImportClass,
                                },
                                CodeActionKind.Refactor
                            );
                            AddImportInfo(new ImportInfo(kind, typeName, useStatement, removeBackslashEdit, naming));
                        }
                    }

                    if (_bag.IsAllowedKind(CodeActionKind.Refactor) ||
                        _bag.IsAllowedKind(CodeActionKind.SourceFixAll) ||
                        _bag.IsAllowedKind(CodeActionKind.QuickFix))
                    {
                        // Applies only to classes found in the table whose declared name differs
                        // from the written one under a case-sensitive comparison. The written name
                        // is replaced by the declared fully qualified form, and the action is
                        // marked preferred.
                        if (!(qname is null) && !SpanUtils.EqualsCaseSensitive(qname.QualifiedName, name))
                        {
                            // Correct class name casing:
                            string newName = qname.QualifiedName.ToFQNString();
                            Add(
                                new CodeAction(
                                    newName,
                                    _bag.Uri.Uri,
                                    new[] { new TextEdit(_unit.TextMapping.MapToSourceRange(span), newName) }
                                )
                                {
                                    // When fix-all is requested, the action is reported as a
                                    // source fix-all so it can be applied with the others.
                                    kind = _bag.IsRequestingFixAll() ? CodeActionKind.SourceFixAll : CodeActionKind.QuickFix,
                                    IsPreferred = true
                                }
                            );
                        }
                    }
                }
            }
            else if (name.IsSimpleName)
            {
                // Convert simple class name to FQN:
                if (_bag.IsAllowedKind(CodeActionKind.Refactor) || _bag.IsAllowedKind(CodeActionKind.SourceFixAll) || _bag.IsAllowedKind(CodeActionKind.QuickFix))
                {
                    // Simple names are resolved against the naming context of their containing
                    // element before the resolver adds its own actions.
                    var context = NameUtils.GetNamingContext(containingElement);
                    CodeActionsResolver.SimpleNameActions(_bag, new NameRef(span, name.Name), kind, null, _unit.TextMapping, context, containingElement);
                }
            }
        }

        /// <summary>
        /// Use statements on the line are collected for Visit, and their children are walked
        /// whether or not they are collected.
        /// </summary>
        public override void VisitUseStatement(UseStatement stmt)
        {
            if (IntersectsLine(stmt))
            {
                (_usesInSpan ??= new List<UseStatement>()).Add(stmt);
            }

            base.VisitUseStatement(stmt);
        }

        #endregion

        #region phpdoc

        /// <summary>
        /// Only blocks on the line are parsed, and only type tags with a valid type-name span. The
        /// parser calls back into the ITypeNameFactory methods below.
        /// </summary>
        public override void VisitPHPDocBlock(IDocBlock block)
        {
            if (block != null && IntersectsLine(block.Span))
            {
                _current_docblock = block;

                for (IDocEntry e = block.Entries; e is not null; e = e.Next)
                {
                    if (e is TypeVarDescTag typeVarDesc)
                    {
                        if (typeVarDesc.TypeNameSpan.IsValid)
                        {
                            TypeNameParser.Parse<TVoid, Span>(typeVarDesc.TypeName.AsSpan(), this, typeVarDesc.TypeNameSpan, out _);
                        }
                    }
                }

                // Cleared so the block does not leak into later callbacks.
                _current_docblock = null;
            }
        }

        /// <summary>
        /// Skips known types and the self, static and parent keywords, compared case-insensitively.
        /// Other valid identifiers go through the same name checks as code, using the doc block as
        /// their containing element.
        /// </summary>
        TVoid ITypeNameFactory<TVoid, Span>.Type(Span full, Span name, System.ReadOnlySpan<char> original, TVoid[] genericArguments)
        {
            if (Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc.IsKnownType(original) ||
                original.Equals("self".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                original.Equals("static".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                original.Equals("parent".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return default;
            }
            else if (SyntaxFacts.IsValidIdentifier(original, true))
            {
                // The name span is relative to the full span. Example: a full span starting at 120
                // with a name starting at 1 and 3 characters long maps to Span(121, 3).
                var qualifiedNameSpan = new Span(full.Start + name.Start, name.Length);
                var qualifiedName = QualifiedName.Parse(original.ToString());
                VisitQualifiedName(_current_docblock, qualifiedName, qualifiedNameSpan, AliasKind.Type);
            }

            return default;
        }

        /// <summary>
        /// Every remaining callback returns TVoid.Default and adds nothing; only Type produces
        /// actions.
        /// </summary>
        TVoid ITypeNameFactory<TVoid, Span>.Callable(
            Span full, Span name, System.ReadOnlySpan<char> original, NameElementPair<TVoid>[] args, TVoid returnType) => TVoid.Default;

        TVoid ITypeNameFactory<TVoid, Span>.Array(Span full, Span name, TVoid arrOf) => TVoid.Default;
        TVoid ITypeNameFactory<TVoid, Span>.StructuredArray(Span full, Span name, NameElementPair<TVoid>[] entries) => TVoid.Default;
        TVoid ITypeNameFactory<TVoid, Span>.Object(Span full, Span name, NameElementPair<TVoid>[] elements) => TVoid.Default;
        /// <summary>
        /// Returns null, so no condition is ever evaluated.
        /// </summary>
        bool? ITypeNameFactory<TVoid, Span>.EvaluateCondition(Span span, ConditionOperation<TVoid> operation) => default;
        TVoid ITypeNameFactory<TVoid, Span>.ConditionalReturn(Span span, Span targetSpan, ConditionOperation<TVoid> conditionOp, bool? evaluated, TVoid trueType, TVoid falseType) => TVoid.Default;
        TVoid ITypeNameFactory<TVoid, Span>.Nullable(Span full, Span type, TVoid of) => TVoid.Default;
        TVoid ITypeNameFactory<TVoid, Span>.Negation(Span full, Span type, TVoid of) => TVoid.Default;
        TVoid ITypeNameFactory<TVoid, Span>.Union(Span full, TVoid first, TVoid second) => TVoid.Default;
        TVoid ITypeNameFactory<TVoid, Span>.Intersection(Span full, TVoid first, TVoid second) => TVoid.Default;
        TVoid ITypeNameFactory<TVoid, Span>.Enclosed(Span full, Span type, TVoid of, bool opening) => TVoid.Default;
        TVoid ITypeNameFactory<TVoid, Span>.Literal(Span full, Span type, System.ReadOnlySpan<char> text) => TVoid.Default;
        TVoid ITypeNameFactory<TVoid, Span>.TemplateType(Span full, Span template, TVoid typeBound, TVoid defaultType, System.ReadOnlySpan<char> name, Span position) => TVoid.Default;
        TVoid Offset(Span full, TVoid of, Span offset, Span content, System.ReadOnlySpan<char> offsetName) => TVoid.Default;

        #endregion
    }
}
