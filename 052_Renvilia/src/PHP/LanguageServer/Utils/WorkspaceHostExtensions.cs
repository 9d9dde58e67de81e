/*
 * Lets callers resolve a workspace project directly from a protocol document identifier by
 * forwarding its URI to the host.
 */
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.PHP.LanguageServer.Utils;

internal static class WorkspaceHostExtensions
{
    public static WorkspaceProject? ResolveProjectContainer(this IWorkspaceHost host, TextDocumentIdentifier document)
    {
        return host.ResolveProjectContainer(document.Uri);
    }
}
