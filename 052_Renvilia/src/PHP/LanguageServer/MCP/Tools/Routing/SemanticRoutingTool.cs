/*
 * Declares the semantic routing MCP tool over a RoutingParameter input and a string output. Both
 * are described through type info from MyJsonContext. The tool has typed input and output
 * metadata, but CallAsync always throws NotSupportedException, so calling it fails.
 */
using Renvilia.PHP.LanguageServer.Workers;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.LanguageServer.MCP.Protocol;
using Renvilia.PHP.LanguageServer.Project;

namespace Renvilia.PHP.LanguageServer.MCP.Tools.Routing
{
    internal partial class SemanticRoutingTool : CommonMcpTool<SemanticRoutingTool.RoutingParameter, string>
    {
        public override ValueTask<string> CallAsync(RoutingParameter input, List<TextContentModel> content, CancellationToken cancellationToken) => throw new NotSupportedException("Linked away");

        protected override JsonTypeInfo<RoutingParameter> InputTypeInfo => MyJsonContext.Default.RoutingParameter;

        protected override JsonTypeInfo<string> OutputTypeInfo => MyJsonContext.Default.String;
    }
}
