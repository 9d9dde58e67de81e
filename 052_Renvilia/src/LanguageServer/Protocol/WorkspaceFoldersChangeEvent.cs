/*
 * Lists the workspace folders added and removed in one change notification.
 */
namespace Renvilia.LanguageServer.Protocol
{
    class WorkspaceFoldersChangeEvent
    {
        public WorkspaceFolder[] added { get; set; }
        public WorkspaceFolder[] removed { get; set; }
    }
}
