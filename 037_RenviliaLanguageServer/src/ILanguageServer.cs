/*
 * Language server contract: message writing, disposal, and a hook when a request finishes.
 */
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.JsonRpc;

namespace Renvilia.LanguageServer
{
    public interface ILanguageServer : IMessageWriterProvider, System.IDisposable
    {
        void OnRequestFinished(RpcRequest request);
    }
}
