/*
 * Reports private class members that nothing references as unnecessary-symbol errors for one file.
 * NextAsync walks the members of each named type declared in the file and asks IsUnusedAsync about
 * each one. IsUnusedAsync filters by visibility and member kind, counts references, and then
 * excludes special methods and Eloquent model members. The collected errors are then handed to the
 * project's error list for this source unit in a single call.
 */
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Visitors;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using PHP.VisualStudio.Language.Nodes;

namespace Renvilia.PHP.LanguageServer.Workers;

internal class UnusedFunctionsTask : IWorker
{
    readonly PhpTextDocument _document;
    readonly IFileInfo _node;
    readonly IWorkerFactory _factory;

    private WorkspaceProject Project => (WorkspaceProject)_document.Project;
    private ClientUri Uri => _document.Uri;

    public UnusedFunctionsTask(IWorkerFactory factory, PhpTextDocument document, IFileInfo node)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _node = node ?? throw new ArgumentNullException(nameof(node));
    }

    private bool IsEnabled
    {
        get
        {
            // The check is off only when the code conventions explicitly set the
            // unnecessary-symbol severity to Off; a missing setting keeps it on.
            if (ErrorUtils.TryGetSeverity(Project.GetCodeConventions(Uri), Err.UnnecessarySymbol, out var severity) && severity == ErrorSeverity.Off)
            {
                return false;
            }

            return true;
        }
    }

    async ValueTask<(bool add, string reason, string name, Span span)> IsUnusedAsync(TypeMemberDecl member, CancellationToken cancellation)
    {
        // Only private members are candidates; the default tuple has add set to false, which
        // NextAsync treats as nothing to report.
        if (SyntaxFacts.Visibility(member.Modifiers) != PhpMemberAttributes.Private)
        {
            return default;
        }

        string? memberName;
        string? reason;
        Span? nameSpan = default;
        NodeKind nodeKind;
        if (member is MethodDecl method)
        {
            nodeKind = NodeKind.Method;
            memberName = method.Name.Name.Value;
            reason = "function";
            // Only methods get the narrower heading span; every other kind falls back to the whole
            // member span in the final return.
            nameSpan = method.HeadingSpan;
        }
        else if (member is PropertyDecl property)
        {
            nodeKind = NodeKind.Property;
            memberName = property.Name.Name.Value;
            reason = "property";
        }
        else if (member is ConstDeclList consts)
        {
            nodeKind = NodeKind.ClassConstant;
            // Lists declaring more than one constant or field are skipped, as are members whose
            // name is empty.
            if (consts.Constants.Count == 1)
            {
                memberName = consts.Constants[0].Name.Value;
            }
            else
            {
                return default;
            }

            reason = "constant";
        }
        else if (member is FieldDeclList properties)
        {
            nodeKind = NodeKind.Property;
            if (properties.Fields.Count == 1)
            {
                memberName = properties.Fields[0].Name.Value;
            }
            else
            {
                return default;
            }

            reason = "property";
        }
        else
        {
            return default;
        }

        if (string.IsNullOrEmpty(memberName))
        {
            return default;
        }

        // Without a reference finder for the containing type and member kind, the member is not
        // reported.
        var references = _document.GetTypeMembers(member.ContainingType!, nodeKind, _factory);
        if (references is null)
        {
            return default;
        }

        // Any non-zero reference count keeps the member; this awaited lookup runs before the name
        // and model checks below.
        if (0 != await references.GetReferencesCountAsync(memberName, cancellation))
        {
            return default;
        }

        // member with special name (__get, __set, __call, ...) is not considered as unused
        if (member is MethodDecl method1 && Name.SpecialMethodNames.IsSpecialName(method1.Name.Name))
        {
            return default;
        }

        // virtual members of eloquent models
        if (member.ContainingType is { } type)
        {
            // Members of a class or trait recognised as an Eloquent model are not reported; a
            // class with no base class passes default as the base name.
            if (Project.Tables.IsEloquentModel(type.QualifiedName, type.BaseClass?.ClassName ?? default, type.MemberAttributes.IsTrait()))
            {
                return default;
            }
        }

        return (true, reason, memberName, nameSpan ?? member.Span);
    }

    async ValueTask<bool> IWorker.NextAsync(CancellationToken cancellation)
    {
        using var _ = ListPool<CommonError>.Scoped(out var unusedErrors);

        if (IsEnabled)
        {
            var types = _node.Ast.GetDeclaredTypes();

            for (int t = 0; t < types.Length; t++)
            {
                if (types[t] is AnonymousTypeDecl)
                {
                    continue;
                }

                var members = types[t].Members;

                for (int m = 0; m < members.Count; m++)
                {
                    // Checked before each member, so a cancelled pass stops between reference
                    // lookups.
                    cancellation.ThrowIfCancellationRequested();

                    var result = await IsUnusedAsync(members[m], cancellation);
                    if (result.add)
                    {
                        unusedErrors.Add(new UnnecessarySymbolError(result.span, result.reason, result.name));
                    }
                }
            }
        }

        // A cancelled pass throws here, before publishing, so a partial error list never reaches
        // the project errors.
        cancellation.ThrowIfCancellationRequested();

        // Called even when the check is disabled or nothing was found, passing the shared empty
        // array; ToArray copies the pooled list, which goes back to the pool when the method ends.
        Project.Errors.UpdateUnusedDeclarations(unusedErrors.Count != 0 ? unusedErrors.ToArray() : CommonError.EmptyArray, _node.GetSourceUnit());

        // Every call performs one full pass and then returns false.
        return false;
    }

    ValueTask<bool> IWorker.WaitForWorkAsync() => ValueTask.FromResult(true);
}
