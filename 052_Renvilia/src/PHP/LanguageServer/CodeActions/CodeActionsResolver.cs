/*
 * Turns diagnostics and the current cursor line or selection into LSP code actions collected in a
 * CodeActionsBag. ResolveErrorFixes picks a builder by the error's runtime type (unknown types or
 * functions, unimplemented abstract members, PSR class and file name mismatches) and hands every
 * other error to the refactoring factory; a suppression action may be added first. The name fixes
 * share one engine, the ITableWithQualifiedName overload of SimpleNameActions, which takes one
 * candidate declaration and offers a casing fix, a use import, the fully qualified spelling and a
 * shortened name. ResolveAstActions serves requests not tied to an error: line refactorings,
 * visitor-specific actions and extract actions for the selection. Edits are built on generated
 * spans and mapped to source ranges through TextMapping.
 */
#nullable enable

using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LanguageServer.Commands;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Utils.EditorConfig;
using Renvilia.VisualStudio.Resources;
using PHP.VisualStudio.Language.Nodes.Helpers;
using static Renvilia.PHP.CodeSense.Parser.QualifiedNameExtension;
using static Renvilia.PHP.Syntax.SyntaxFacts;

namespace Renvilia.PHP.LanguageServer.CodeActions;

using Protocol = global::Renvilia.LanguageServer.Protocol;

internal static class CodeActionsResolver
{
    /// <summary>
    /// Offers suppression only for an error that has not passed, still has its default severity, is
    /// not one of the excluded ids, and whose span maps to a real source range. The conventions
    /// argument is not read.
    /// </summary>
    static bool EnableDoNotShowAction(IConventionContext conventions, CommonError error, TextMapping map)
    {
        return
            error.Severity != ErrorSeverity.Passed &&
            error.Severity == error.ErrorInfo.Severity &&
            error.ErrorInfo.Id != 7103 &&
            error.ErrorInfo.Id != Err.SyntaxError.Id &&
            error.ErrorInfo.Id != Err.UnnecessaryParentheses.Id &&
            !map.MapToSourceRange(error.Span).IsDefault;
    }

    public static void ResolveErrorFixes(CodeActionsBag bag, CommonError error, TextMapping map)
    {
        if (EnableDoNotShowAction(bag.Conventions, error, map))
        {
            // Added before any fix and independent of the type-specific branch taken below.
            bag.AddDoNotShowDiagnostic(error.ErrorInfo.Name, error.ErrorInfo.ErrorCode);
        }

        // Custom actions
        if (error is UnknownTypeError unknownType)
        {
            // Starts the recursion at level 0, so the manual link for the type is added only once,
            // at the outermost reference.
            UnknownTypeActions(bag, unknownType, unknownType.TypeRef, map);
        }
        else if (error is UnimplementedAbstractMethodsError unimplementedAbstractMethodsError)
        {
            // No edits are computed here; the command carries the error and the file and builds
            // the member stubs when it is invoked.
            bag.Add(new Protocol.CodeAction(ImplementAbstractMembers.Instance.CreateCommand(bag.File, unimplementedAbstractMethodsError)), error, map);
        }
        else if (error is UnimplementedAbstractPropertiesError unimplementedAbstractPropertiesError)
        {
            bag.Add(new Protocol.CodeAction(ImplementAbstractMembers.Instance.CreateCommand(bag.File, unimplementedAbstractPropertiesError)), error, map);
        }
        else if (error is UnknownFunctionError unknownFunctionError)
        {
            UnknownFunctionActions(bag, unknownFunctionError, map);
        }
        else if (error is UnknownPropertyError unknownPropertyError)
        {
            UnknownPropertyActions(bag, unknownPropertyError, map);
        }
        else if (error is UnoptimizedNativeFunctionInvocationError unoptimizedFunctionError && unoptimizedFunctionError.Naming != null)
        {
            // The NameRef covers the whole error span, so every replacement edit overwrites the
            // call's name text.
            SimpleFunctionActions(bag, unoptimizedFunctionError, map, unoptimizedFunctionError.Naming, new NameRef(unoptimizedFunctionError.Span, unoptimizedFunctionError.FunctionName));
        }
        else if (error is PsrClassNameMissmatchError psrClassNameMissmatchError && psrClassNameMissmatchError.ExpectedFullFilePath != null)
        {
            #region Search class or interface under the error name (if it is defined in other file)

            // A rename is offered only when the short names differ; a mismatch in the namespace
            // alone goes straight to the file-name step.
            if (psrClassNameMissmatchError.ExpectedFQN.Name.Value != psrClassNameMissmatchError.ActualFQN.Name.Value)
            {
                if (!string.IsNullOrEmpty(psrClassNameMissmatchError.ExpectedFQN.Name.Value))
                {
                    // Describes the declared class by its actual FQN so the project's references
                    // to it can be found.
                    var nodeInfo = NodeInfo.Create(bag.File, psrClassNameMissmatchError.ActualFQN.ToString(), null, NodeKind.Class);

                    WorkspaceEdit? wsEdit = null;
                    try
                    {
                        // References are resolved in this project only. Any exception leaves
                        // wsEdit null, which selects the single-edit fallback below.
                        wsEdit = RefactoringUtils.RenameSymbol(nodeInfo, NodeUtils.ResolveReferences(bag.Host, bag.Project, nodeInfo, ResolveScope.ThisProjectOnly), psrClassNameMissmatchError.ExpectedFQN.Name.Value, bag.Project);
                    }
                    catch
                    {
                        // ignore
                    }

                    // The project-wide rename is used only if it holds at least one change, in
                    // either DocumentChanges or Changes form, and the expected FQN is not empty.
                    if (wsEdit != null &&
                        ((wsEdit.DocumentChanges != null && wsEdit.DocumentChanges.Count != 0) ||
                         (wsEdit.Changes != null && wsEdit.Changes.Count != 0)) &&
                        !SyntaxFacts.IsEmpty(psrClassNameMissmatchError.ExpectedFQN))
                    {
                        bag.Add(new Protocol.CodeAction(string.Format(Issues.PsrClassNameMissmatchTitle, psrClassNameMissmatchError.ActualFQN.Name.Value, psrClassNameMissmatchError.ExpectedFQN.Name.Value), wsEdit));
                    }
                    else
                    {
                        // The fallback rewrites only the declaration text at the error span,
                        // leaving other references unchanged.
                        bag.Add(new Protocol.CodeAction(string.Format(Issues.PsrClassNameMissmatchTitle, psrClassNameMissmatchError.ActualFQN.Name.Value, psrClassNameMissmatchError.ExpectedFQN.Name.Value), bag.Uri.Uri,
                            new TextEdit(map.MapToSourceRange(psrClassNameMissmatchError.Span), psrClassNameMissmatchError.ExpectedFQN.Name.Value)));
                    }
                }
            }

            #endregion

            // Rename file correctly
            if (psrClassNameMissmatchError.ExpectedFullFilePath != null)
            {
                // Only bare file names are compared. InvariantCulture comparison is
                // case-sensitive, so "foo.php" against "Foo.php" still offers the rename.
                var actualFileName = PathUtils.GetFileName(bag.Uri.Uri.AsSpan()).ToString();
                var expectedFileName = PathUtils.GetFileName(psrClassNameMissmatchError.ExpectedFullFilePath.AsSpan()).ToString();

                if (!string.Equals(actualFileName, expectedFileName, StringComparison.InvariantCulture))
                {
                    // With overwrite and ignoreIfExists both false, the rename neither replaces an
                    // existing target file nor is skipped silently when one exists.
                    bag.Add(new Protocol.CodeAction(string.Format(Issues.PsrFileNameMissmatchTitle, actualFileName, expectedFileName), new WorkspaceEdit()
                    {
                        DocumentChanges =
                        [
                            new RenameFile()
                            {
                                oldUri = bag.Uri.Uri,
                                newUri = psrClassNameMissmatchError.ExpectedFullFilePath.ToUri(),
                                options = new RenameFileOptions()
                                {
                                    overwrite = false,
                                    ignoreIfExists = false
                                }
                            }
                        ]
                    }), error, map);
                }
            }

            // Returns here so a PSR mismatch error never reaches the generic refactoring-factory
            // fixes.
            return;
        }

        // Resolver per error actions
        CommonErrorActions(bag, error, map);
    }

    /// <summary>
    /// Looks the function up both by its name as written and by that name translated through the
    /// naming context, and offers fixes for each result. The second pass is skipped when both
    /// lookups give the same table entry.
    /// </summary>
    private static void SimpleFunctionActions(CodeActionsBag bag, CommonError error, TextMapping map, NamingContext ns, NameRef name)
    {
        var qName = new QualifiedName(name.Name);
        // An invalid span is passed because only the translated name is used here.
        var traslatedName = qName.TranslateFunctionName(Renvilia.PHP.Text.Span.Invalid, ns);

        var originalItem = bag.Project.Tables.GetFunction(qName);

        // fix the original name
        SimpleNameActions(bag, name, AliasKind.Function, error, map, ns, originalItem);

        // Only a translation that changed the name can find a different declaration.
        if (traslatedName.Name.QualifiedName != qName)
        {
            var item = bag.Project.Tables.GetFunction(traslatedName.Name.QualifiedName);

            if (!ReferenceEquals(originalItem, item))
            {
                // We fixed the original call
                SimpleNameActions(bag, name, AliasKind.Function, error, map, ns, item);
            }
        }
    }

    /// <summary>
    /// Builds fixes for an unresolved type reference; level counts how many TranslatedTypeRef
    /// wrappers have been unwrapped.
    /// </summary>
    private static void UnknownTypeActions(CodeActionsBag bag, CommonError error, TypeRef typeRef, TextMapping map, int level = 0)
    {
        if (typeRef is INamedTypeRef named)
        {
            if (typeRef is ClassTypeRef classTypeRef)
            {
                // If the reference sits inside another TypeRef, that outer ref's containing
                // element is passed on, so a `new` or `instanceof` context is still seen for
                // nested refs.
                var lookup = (typeRef.ContainingElement as TypeRef) ?? typeRef;
                var qname = classTypeRef.ClassName;

                // import or replace existing
                if (qname.IsSimpleName && !qname.IsFullyQualifiedName)
                {
                    var ns = NameUtils.GetNamingContext(typeRef);
                    var simpleName = new NameRef(typeRef.Span, classTypeRef.ClassName.Name);

                    // Goes to the ILangElement overload, which scans every project type for a
                    // matching short name.
                    SimpleNameActions(bag, simpleName, AliasKind.Type, error, map, ns, lookup.ContainingElement);
                }
                else if (!qname.IsFullyQualifiedName)
                {
                    // check if the whole qualified name exists
                    var cls = bag.Project.Tables.GetClass(qname);
                    if (cls != null)
                    {
                        // create action for the class
                        var simpleName = new NameRef(typeRef.Span, classTypeRef.ClassName.Name);
                        var ns = NameUtils.GetNamingContext(typeRef);
                        SimpleNameActions(bag, simpleName, AliasKind.Type, error, map, ns, cls);
                    }
                }
            }
            else if (typeRef is TranslatedTypeRef translated)
            {
                // Unwraps the translated type and raises level, so the manual link below is not
                // added again by the recursive call.
                UnknownTypeActions(bag, error, translated.OriginalType, map, level + 1);
            }

            // The manual link is added only at the outermost level, and only for named type refs.
            if (level == 0 && PhpManualCollection.Instance.HasBookWithType(named.ClassName, out var url))
            {
                bag.AddStubAction(url, error, map);
            }
        }
    }

    /// <summary>
    /// Emits the fixes for one candidate declaration and returns true when the candidate was
    /// accepted. A null candidate, or a request that allows neither quick fixes nor refactors,
    /// produces nothing.
    /// </summary>
    static bool SimpleNameActions(CodeActionsBag bag, NameRef simpleName, AliasKind kind, CommonError? error, TextMapping map, NamingContext ns, ITableWithQualifiedName? lookup)
    {
        if (lookup == null)
        {
            // nothing found, nothing to be fixed
            return false;
        }

        if (!bag.IsAllowedKind(CodeActionKind.QuickFix) &&
            !bag.IsAllowedKind(CodeActionKind.Refactor))
        {
            return false;
        }

        var fqn = lookup.QualifiedName;

        // True when the span covers exactly the name text. A span for "\Foo" has length 4 while
        // the name "Foo" has length 3, so the result is false.
        var hasExactSpelling = simpleName.Name.Value.Length == simpleName.Span.Length;
        // Rejects a global simple name when the file has no current namespace, because there is
        // nothing to import or qualify, and rejects any candidate whose short name IsTheSameName
        // does not accept.
        if ((fqn.IsSimpleName && !ns.CurrentNamespace.HasValue) ||
            !CodeActionsHelper.IsTheSameName(fqn.Name, simpleName.Name))
        {
            return false;
        }

        var hasExactName = fqn.Name.Value == simpleName.Name.Value && hasExactSpelling;

        // If the candidate's short name already resolves to the candidate in this naming context,
        // only the spelling is wrong. A single casing edit is offered and no import is needed.
        if (!hasExactName && new QualifiedName(fqn.Name).Translate(ns, false) == fqn)
        {
            bag.Add(new Protocol.CodeAction(fqn.Name.Value, bag.Uri.Uri,
                new TextEdit(map.MapToSourceRange(simpleName.Span), fqn.Name.Value))
            {
                kind = error != null ? CodeActionKind.QuickFix : CodeActionKind.Refactor,
                Info = KnownCodeActions.FixClassNameCasing
            }, error, map);
            return true;
        }

        // search for existing alias of the FQN
        IEnumerable<INodeWithQualifiedName> sameKind =
            kind switch
            {
                AliasKind.Type => bag.File.Types,
                AliasKind.Function => bag.File.Functions,
                AliasKind.Const => bag.File.Constants,
                _ => (IEnumerable<INodeWithQualifiedName>)EmptyArray<INodeWithQualifiedName>.Instance,
            };

        // Importing is possible only when no alias of this kind already uses the short name and no
        // declaration in this file already has this FQN.
        var canImport = !ns.TryGetAlias(simpleName.Name, kind, out var _) && sameKind.All(existing => existing.QualifiedName != fqn);
        var FQN = fqn.ToFQNString();

        if (canImport)
        {
            // import the class
            var argsuse_stmt_edit = CodeActionsHelper.UseStatementEdit(bag.File.GetSourceUnit(), bag.Project, bag.File, simpleName.Span.Start, fqn, kind, bag.Options.SortUsesFlags);
            // UseStatementEdit can return null, and then no import action is offered.
            if (argsuse_stmt_edit != null)
            {
                var edits = new ValueList<TextEdit>();

                //Insert use statement before class name
                edits.Add(argsuse_stmt_edit);

                //fix class name only if its spelling/casing differs:
                if (!hasExactName)
                {
                    edits.Add(new TextEdit(map.MapToSourceRange(simpleName.Span), fqn.Name.Value));
                }

                //Add code action.
                bag.Add(new Protocol.CodeAction($"use {(kind != AliasKind.Type ? $"{kind.GetAliasKindText()} " : "")}{fqn}", bag.Uri.Uri, edits.ToArray())
                {
                    kind = error != null ? CodeActionKind.QuickFix : CodeActionKind.Refactor,
                    SortKey = -100,
                    Info = kind switch
                    {
                        AliasKind.Function => KnownCodeActions.ImportFunction,
                        AliasKind.Const => KnownCodeActions.ImportConstant,
                        _ => KnownCodeActions.ImportClass,
                    }
                }, error, map);
            }
        }

        // check by really-qualified name
        bag.Add(new Protocol.CodeAction(FQN, bag.Uri.Uri,
            new TextEdit(map.MapToSourceRange(simpleName.Span), FQN))
        {
            // The fully qualified replacement is always offered once the candidate passes the
            // checks above.
            kind = error != null ? CodeActionKind.QuickFix : CodeActionKind.Refactor,
            SortKey = -90,
            Info = kind == AliasKind.Function ? KnownCodeActions.FQN_Function : KnownCodeActions.FQN_Class
        }, error, map);

        // shorten the full name
        if (kind == AliasKind.Type)
        {
            // Shortens the FQN against the current namespace and aliases.
            var types_name = NameHelpers.ShortenNames(FQN, ns, true, true, true, null, default);
            // Offered only when shortening changed the FQN and the result differs from the written
            // text or the span held more than the bare name.
            if (types_name != FQN && (types_name != simpleName.Name.Value || !hasExactSpelling))
            {
                bag.Add(new Protocol.CodeAction(types_name, bag.Uri.Uri, new TextEdit(map.MapToSourceRange(simpleName.Span), types_name))
                {
                    kind = error != null ? CodeActionKind.QuickFix : CodeActionKind.Refactor,
                    Info = KnownCodeActions.SimplifyClassName
                }, error, map);
            }
        }

        return true;
    }

    /// <summary>
    /// Tries every project declaration of the given kind as a candidate. For types, the syntactic
    /// context narrows the list: a `new` keeps only instantiable types and an `instanceof` keeps
    /// only types an instance can be of.
    /// </summary>
    public static void SimpleNameActions(CodeActionsBag bag, NameRef simpleName, AliasKind kind, CommonError? error, TextMapping map, NamingContext ns, ILangElement? current)
    {
        var candidates =
            kind switch
            {
                AliasKind.Type => bag.Project.Tables.Types,
                AliasKind.Function => bag.Project.Tables.Functions,
                AliasKind.Const => bag.Project.Tables.Constants,
                _ => (IEnumerable<ITableWithQualifiedName>)EmptyArray<INodeWithQualifiedName>.Instance,
            };

        if (kind == AliasKind.Type)
        {
            if (current is NewEx)
            {
                // IsInstantiatable
                candidates = candidates.Where(s => SemanticUtils.IsInstantiable((ITypeNode)s));
            }
            else if (current is InstanceOfEx)
            {
                candidates = candidates.Where(s => SemanticUtils.CanBeAnInstanceOf((ITypeNode)s));
            }
            else if (current is TypeDecl)
            {
                // it could be any kind of type
            }
        }

        foreach (var lookup in candidates)
        {
            SimpleNameActions(bag, simpleName, kind, error, map, ns, lookup);
        }
    }

    private static void UnknownPropertyActions(CodeActionsBag bag, UnknownPropertyError error, TextMapping map)
    {

    }

    /// <summary>
    /// Adds a manual link, and then import and fully qualified fixes for each namespaced project
    /// function whose short name equals the unresolved call's name.
    /// </summary>
    private static void UnknownFunctionActions(CodeActionsBag bag, UnknownFunctionError error, TextMapping map)
    {
        // Only errors whose OfType collection is empty are handled.
        if (error.OfType.Count != 0) return;

        // Uses the name as written, before any namespace translation.
        var qname = error.Name.OriginalName;

        // add reference to manual
        if (PhpManualCollection.Instance.HasBookWithFunction(
            qname, 
            out var url))
        {
            bag.AddStubAction(url, error, map);
        }

        // import or replace existing
        if (qname.IsSimpleName && !qname.IsFullyQualifiedName)
        {
            var sourceUnit = bag.File.GetSourceUnit();

            foreach (var f in bag.Project.Tables.Functions)
            {
                // search in declared functions
                if (f.QualifiedName.IsSimpleName) continue;
                if (!f.QualifiedName.Name.Equals(qname.Name)) continue;

                // replace original function call
                var argsuse_stmt_edit = CodeActionsHelper.UseStatementEdit(sourceUnit, bag.Project, bag.File, error.Span.Start, f.QualifiedName, AliasKind.Function, bag.Options.SortUsesFlags);
                if (argsuse_stmt_edit != null)
                {
                    // A call spelled the same as the declaration needs only the use statement.
                    // Otherwise the call name is rewritten to the declared spelling as well.
                    var edits = qname.Name.Value == f.QualifiedName.Name.Value
                                    ? new[] { argsuse_stmt_edit }
                                    : new[] { new TextEdit(map.MapToSourceRange(error.Span), f.QualifiedName.Name.Value), argsuse_stmt_edit };
                    bag.Add(new Protocol.CodeAction("use function " + f.QualifiedName.ToString(), bag.Uri.Uri, edits)
                    {
                        kind = CodeActionKind.QuickFix,
                        Info = KnownCodeActions.ImportFunction
                    }, error, map);
                }

                // Replace as fully qualified name
                var fqnText = f.QualifiedName.ToFQNString();
                // Offered even when no import edit could be built. Unlike the import action, it
                // sets no kind.
                bag.Add(new Protocol.CodeAction(fqnText, bag.Uri.Uri,
                    new[] { new TextEdit(map.MapToSourceRange(error.Span), fqnText) })
                {
                    Info = KnownCodeActions.FQN_Function
                }, error, map);
            }
        }
    }

    /// <summary>
    /// Catch-all for errors without a dedicated builder: each fix from the refactoring factory is
    /// added against the error.
    /// </summary>
    private static void CommonErrorActions(CodeActionsBag bag, CommonError error, TextMapping map)
    {
        foreach (var item in RefactoringFactory.GetCodeFixes(bag.Project, error))
        {
            bag.Add(error, item, map);
        }
    }

    /// <summary>
    /// Collects actions that depend on the cursor line and selection rather than on an error. It
    /// may throw when the request is cancelled, and it stops early if the buffer changes while it
    /// runs.
    /// </summary>
    public static void ResolveAstActions(CodeActionsBag bag)
    {
        bag.ThrowIfCancellationRequested();

        var sourceUnit = bag.File.GetSourceUnit();

        // Must use content snapshot because this operation is asynchronous
        var selection = bag.GetSelectionSpanForContentSnapshot(sourceUnit);
        var line = bag.GetLineSpanForContentSnapshot(sourceUnit);

        // Without a valid line there is nothing to anchor the actions to.
        if (!line.IsValid) { return; }

        // extract refactoring actions
        if (!bag.IsRequestingOrganizeImportsOnly())
        {
            // The action list is rented from a pool and returned when the scope ends.
            using (ListPool<ICodeAction>.Scoped(out var actions))
            {
                RefactoringFactory.GetCodeActions(actions, bag.Project, sourceUnit.Ast, line);
                for (int i = 0; i < actions.Count; i++)
                {
                    bag.ThrowIfCancellationRequested();

                    // content changed
                    if (sourceUnit.TextSnapshot != sourceUnit.Code.CurrentSnapshot) { return; }

                    var codeaction = actions[i];
                    // Each action is reported as a diagnostic through the conventions. A None
                    // severity turns the convention off, which skips both the action and its
                    // suppression entry.
                    var diagnostic = ErrorUtils.ToDiagnostic(ErrorUtils.ToCommonError(codeaction), sourceUnit, bag.Conventions);
                    if (diagnostic.Severity != DiagnosticSeverity.None)
                    {
                        // When Info.IsUnsafe is set, the edits carry a change annotation keyed by
                        // the annotation field's name, so the client can show them for
                        // confirmation.
                        var changeAnnotation = codeaction.Info.IsUnsafe ? RefactoringUtils.s_NotSafeChangeAnnotation : null;
                        var changeAnnotationKey = changeAnnotation != null ? nameof(RefactoringUtils.s_NotSafeChangeAnnotation) : null;

                        // Edits are built from the token buffer with the line start; cursorpos is
                        // set when the action wants the cursor placed afterwards.
                        var edits = codeaction.GetTextEdits(sourceUnit.TokensBuffer, sourceUnit.TextMapping, line.Start, out var cursorpos, changeAnnotationKey);
                        if (edits != null && edits.Length != 0)
                        {
                            var action = new Protocol.CodeAction(codeaction.Title, bag.Uri.Uri, edits)
                            {
                                command = cursorpos.IsValid ? FormatCodeCommand.CreateCommand(sourceUnit.FilePath, cursorpos) : null,
                                diagnostics = [diagnostic],
                                Info = codeaction.Info,
                                // When user click action in lightbulb, only quickfix will appear, 
                                // someone (like me) may forget the toggling button of "show more actions" and it's also not a good user experience. 
                                // So I think we should mark all not unsafe action as quickfix, and allow client extract and place them into refactor category.
                                kind = (bag.IsAllowedKind(CodeActionKind.QuickFix) && !codeaction.Info.IsUnsafe) ? CodeActionKind.QuickFix : CodeActionKind.From(codeaction.Info.Type),
                            };

                            if (changeAnnotationKey != null)
                            {
                                // Registers the annotation under the same key the edits were
                                // tagged with.
                                action.edit.ChangeAnnotations = new Dictionary<string, ChangeAnnotation>(1) { [changeAnnotationKey] = changeAnnotation! };
                            }

                            bag.Add(action);
                        }
                        // Suppression is offered even when the action produced no edits.
                        bag.AddDoNotShowDiagnostic(codeaction.Title, codeaction.Info.ConventionName);
                    }
                }
            }
        }

        // specific code actions
        var visitor = new CodeActionsVisitor(bag, line, selection);
        // Adds the context-specific actions for the line and selection.
        visitor.Visit();

        // Extract actions need a non-empty selection, an allowed Refactor kind and an extractable
        // construct.
        if (selection.IsValid && selection.Length > 0 && bag.IsAllowedKind(CodeActionKind.Refactor) && RefactoringFactory.TryGetExtractCodeAction(bag.File.Ast, selection, out var extractCodeAction))
        {
            var cmd = ExtractFunctionCommand.Instance;
            if (extractCodeAction is IExtractConstantCodeAction extractConstant)
            {
                // Offer both replacement choices for the same selected expression:
                // - only selected expression
                // - every matching expression in current function/method scope
                bag.Add(cmd.CreateAction(bag.File, selection, extractConstant.WithReplaceOnlyExpression()));
                bag.Add(cmd.CreateAction(bag.File, selection, extractConstant.WithReplaceAllInScope()));
            }
            else
            {
                // Any other extract kind gets one action, which runs through the same command.
                bag.Add(cmd.CreateAction(bag.File, selection, extractCodeAction));
            }
        }
    }
}
