using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    static class MessageWriterExtensions
    {
        /// <summary>
        /// Send 'workspace/applyEdit' request.
        /// </summary>
        public static void SendApplyEdit(this CommonMessageWriter writer, ApplyWorkspaceEditParams editParams)
        {
            writer.SendRequest("workspace/applyEdit", editParams, RpcContext.Writer.ApplyWorkspaceEditParams);
        }

        /// <summary>
        /// Send "workspace/applyExtractMethod"
        /// </summary>
        public static void SendApplyExtractMethod(this CommonMessageWriter writer, ApplyWorkspaceEditParams editParams)
        {
            // A custom method outside the standard protocol; it carries the same edit payload as
            // workspace/applyEdit, so the client must recognize the method name.
            writer.SendRequest("workspace/applyExtractMethod", editParams, RpcContext.Writer.ApplyWorkspaceEditParams);
        }

        /// <summary>
        /// Send "workspace/applySnippet"
        /// </summary>
        public static void SendApplySnippet(this CommonMessageWriter writer, ApplyWorkspaceEditParams editParams)
        {
            writer.SendRequest("workspace/applySnippet", editParams, RpcContext.Writer.ApplyWorkspaceEditParams);
        }

        /// <summary>
        /// Wraps a single edit for one document into a workspace edit and sends it as a snippet
        /// request.
        /// </summary>
        public static void SendApplySnippet(this CommonMessageWriter writer, string uri, TextEdit edit)
        {
            writer.SendApplySnippet(new ApplyWorkspaceEditParams()
            {
                edit = new WorkspaceEdit(uri, new TextEdit[] { edit }),
            });
        }

        /// <summary>
        /// Sends 'workspace/codeLens/refresh' if such request is in the workspace features.
        /// </summary>
        /// <remarks>
        /// For details about the code lens feature, please see:
        /// https://microsoft.github.io/language-server-protocol/specifications/specification-3-16/#textDocument_codeLens
        /// </remarks>
        public static void SendCodeLensRefresh(this IWorkspaceHost writer)
        {
            // The refresh is sent only when the client declared code lens support; otherwise
            // nothing goes out.
            if (writer.FeatureUsage.HasFlag(FeatureUsageFlags.CodeLens))
                writer.MessageWriter.SendRequest<object>("workspace/codeLens/refresh", null, CommonRpcContext.Writer.Object);
        }

        /// <summary>
        /// Sends 'workspace/inlayHint/refresh' if such request is in the workspace features.
        /// </summary>
        /// <remarks>
        /// For details about the inlay hint feature, please see:
        /// https://microsoft.github.io/language-server-protocol/specifications/specification-3-17/#inlayHint
        /// </remarks>
        public static void SendInlayHintRefresh(this IWorkspaceHost writer)
        {
            // Sent only when the client declared inlay hint support, so clients without it never
            // receive this request.
            if (writer.FeatureUsage.HasFlag(FeatureUsageFlags.InlayHints))
                writer.MessageWriter.SendRequest<object>("workspace/inlayHint/refresh", null, CommonRpcContext.Writer.Object);
        }
    }
}
