/*
 * A disposable handle exposing the JsonRpc channel to a language server.
 */
using System;
using System.IO.Pipes;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;

namespace Renvilia.VisualStudio.Shell.LanguageClient
{
    public interface ILanguageServerConnection : IDisposable
    {
        JsonRpc JsonRpc { get; }
    }
}
