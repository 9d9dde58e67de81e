using System.Threading;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.LanguageServer
{
    public abstract partial class CommonLanguageServer
    {
        /// <summary>
        /// Keeps what the client tells about itself, applies its initialization options (a license
        /// key found there may be activated online) and lets the server answer.
        /// </summary>
        [RpcMethod("initialize")]
        private InitializeResult OnInitialize(InitializeParams @params, CancellationToken cancellation)
        {
            _client_process_id = @params.ProcessId ?? 0;
            ClientCapabilities = @params.Capabilities;

            // "off", "messages" or "verbose"
            if (Enum.TryParse<TraceOptions>(@params.Trace, ignoreCase: true, out var trace))
            {
                TraceLevel = trace;
            }

            // The options the server knows are registered once, before the client's first values.
            if (_options.Count == 0)
            {
                foreach (var option in EnumerateAllOptions())
                {
                    RegisterOption(option);
                }
            }

            ProcessOptions(@params.InitializationOptions, true);

            return Initialize(@params);
        }
    }
}
