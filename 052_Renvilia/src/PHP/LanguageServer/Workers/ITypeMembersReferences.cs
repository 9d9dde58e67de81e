using Renvilia.PHP.LanguageServer.Resources;
using Renvilia.PHP.LSP;
using Renvilia.PHP.LSP.Threading;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.Utils.FileSystem;

namespace Renvilia.PHP.LanguageServer.Workers;

/// <summary>
/// Tracks the current number of direct references of some methods and properties.
/// </summary>
internal interface ITypeMembersReferences : IWorker
{
    /// <summary>
    /// Gets reference count.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    ValueTask<int> GetReferencesCountAsync(string key, CancellationToken cancellationToken);
}
