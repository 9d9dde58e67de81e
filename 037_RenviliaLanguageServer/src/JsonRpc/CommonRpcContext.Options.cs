using System.Text.Json;
using Renvilia.LanguageServer.Protocol.Converters;

namespace Renvilia.LanguageServer.JsonRpc;

public partial class CommonRpcContext
{
    /// <summary>
    /// Options of the context that reads incoming messages. Spans go over the wire as
    /// <c>{"start", "length"}</c>.
    /// </summary>
    static JsonSerializerOptions CreateReadOptions() => new JsonSerializerOptions
    {
        Converters = { new SpanConverter() },
    };

    /// <summary>
    /// Options of the context that writes outgoing messages.
    /// </summary>
    static JsonSerializerOptions CreateWriteOptions() => new JsonSerializerOptions
    {
        Converters = { new SpanConverter() },
    };
}
