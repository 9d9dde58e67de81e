/*
 * Contract for JSON-RPC messages that serialize themselves, writing their payload through given
 * type info.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Renvilia.LanguageServer.JsonRpc
{
    public interface IRpcMessage<TParam>
    {
        void Serialize(Utf8JsonWriter writer, JsonTypeInfo<TParam> typeInfo);
    }
}
