/*
 * Code lens provider that reports itself disabled, collects an empty sequence for any file, and
 * resolves every lens to the default value of TCodeLens instead of the value passed in.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Project;


namespace Renvilia.PHP.LanguageServer.Services;

internal sealed class EmptyCodeLensProvider<TCodeLens> : ICodeLensProvider<TCodeLens>
{
    public bool IsEnabled => false;

    public IEnumerable<TCodeLens> CollectCodeLens(IWorkspaceHost host, IFileInfo file, CancellationToken ct)
        => [];

    public ValueTask<TCodeLens> ResolveCodeLensAsync(IWorkspaceHost host, TCodeLens value, CancellationToken ct)
        => ValueTask.FromResult(default(TCodeLens));
}
