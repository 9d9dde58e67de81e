/*
 * Holds a command name and its arguments as raw JSON elements.
 */
using System.Text.Json;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    class ExecuteCommandParams
    {
        public string command { get; set; }

        public JsonElement[] arguments { get; set; }
    }
}
