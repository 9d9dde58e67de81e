/*
 * Contract for types that write themselves directly into a Utf8JsonWriter.
 */
using System.Text.Json;

namespace Renvilia.LanguageServer.JsonRpc
{
    public interface IJsonSerializable
    {
        void Serialize(Utf8JsonWriter writer);
    }
}
