using System.Text.Json.Serialization;

namespace Renvilia.PHP.LanguageServer.MCP.Tools.Routing
{
    internal partial class SemanticRoutingTool(IMcpToolProvider provider) : CommonMcpTool<SemanticRoutingTool.RoutingParameter, string>(provider)
    {
        /// <summary>
        /// Arguments of the routing tool. It reads none.
        /// </summary>
        public class RoutingParameter { }

        [JsonSerializable(typeof(RoutingParameter))]
        [JsonSerializable(typeof(string))]
        internal partial class MyJsonContext : JsonSerializerContext { }
    }
}
