/*
 * Background worker that recomputes refactoring hints for one file snapshot. It collects the code
 * actions available over the whole current text and keeps those with a valid applicable span that
 * are not marked unsafe. These are converted to CommonError values and passed to the project's
 * errors for the file's source unit. A single step does the work. It gives up without publishing
 * when the token is cancelled or the document's source snapshot is no longer the one the task was
 * created with.
 */
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.Text.Snapshot;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.LanguageServer.CodeActions;

sealed class HintsResolverTask : IWorker
{
    readonly IFileInfo _file;
    readonly ITextSnap _snapshot;

    public WorkspaceProject Project => (WorkspaceProject)_file.Project;

    /// <summary>
    /// Stale once the file's text document holds a different source snapshot, or when there is no
    /// text document at all.
    /// </summary>
    bool IsCancelled => _file.GetTextDocument()?.SourceSnapshot != _snapshot;

    public HintsResolverTask(IFileInfo file, ITextSnap snapshot)
    {
        _file = file ?? throw new ArgumentNullException(nameof(file));
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
    }

    public ValueTask<bool> NextAsync(CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested && !IsCancelled && _file.Ast != null && this.Project is not null)
        {
            // single code actions:
            using var _1 = ListPool<ICodeAction>.Scoped(out var actions);
            RefactoringFactory.GetCodeActions(actions, this.Project, _file.Ast, _file.GetTextDocument().CurrentSnapshot.Span());

            // check cancellation before continue
            if (!cancellationToken.IsCancellationRequested && !IsCancelled)
            {
                // convert actions to CommonError
                using var _2 = ListPool<CommonError>.Scoped(out var hints);

                for (int i = 0; i < actions.Count; i++)
                {
                    var action = actions[i];

                    if (action.AppliableSpan.IsValid && !action.Info.IsUnsafe)
                    {
                        hints.Add(action.ToCommonError());
                    }
                }

                // When no hints remain, the shared empty array is still passed, so an empty result
                // is published rather than skipped.
                this.Project.Errors.UpdateHints(hints.Count != 0 ? hints.ToArray() : CommonError.EmptyArray, this._file.GetSourceUnit());
            }
        }

        // Always false: the one pass above is all the work this task has.
        return ValueTask.FromResult(false);
    }

    public async ValueTask<bool> WaitForWorkAsync()
    {
        // Waits a quarter second, then reports that work is ready, which delays the single pass.
        await Task.Delay(TimeSpan.FromSeconds(.25));
        return true;
    }
}
