/*
 * Reads feature flags from the client's workspace capabilities JSON, each as a ClientFeature whose
 * predicate receives the server. snippetEditSupport checks applyEdit first, so it is enabled only
 * when both flags are literally true.
 */
using System.Text.Json;
using Renvilia.PHP.LanguageServer.Protocol.Renvilia;

namespace Renvilia.LanguageServer.Helpers
{
    public static class KnownClientCapabilities
    {
        public static readonly ClientFeature applyEdit = new ClientFeature(null, (server) =>
        {
            if (server.ClientCapabilities.Workspace.ValueKind == JsonValueKind.Object)
            {
                if (server.ClientCapabilities.Workspace.TryGetProperty("applyEdit", out var applyEdit))
                {
                    // Only a JSON true counts; false, a string or a missing property all leave the
                    // feature off.
                    return applyEdit.ValueKind == JsonValueKind.True;// { applyEdit: boolean, workspaceEdit: { "snippetEditSupport": true } }
                }
            }

            return false;
        });

        public static readonly ClientFeature snippetEditSupport = new ClientFeature(null, (server) =>
        {
            // requires applyEdit support
            if (applyEdit.IsEnabled(server))
            {
                if (server.ClientCapabilities.Workspace.ValueKind == JsonValueKind.Object)
                {
                    // workspaceEdit must be an object; any other kind skips the lookup and falls
                    // through to false.
                    if (server.ClientCapabilities.Workspace.TryGetProperty("workspaceEdit", out var workspaceEdit) && workspaceEdit.ValueKind == JsonValueKind.Object)
                    {
                        if (workspaceEdit.TryGetProperty("snippetEditSupport", out var snippetEdit))
                        {
                            return snippetEdit.ValueKind == JsonValueKind.True;   // { applyEdit: boolean, workspaceEdit: { "snippetEditSupport": true } }
                        }
                    }
                }
            }

            return false;
        });
    }
}
