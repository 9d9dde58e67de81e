using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.LanguageServer.MCP.Protocol;
using Renvilia.PHP.LanguageServer.Protocol;

namespace Renvilia.PHP.LanguageServer.MCP.Tools.Context
{
    /// <summary>
    /// Returns the PHP version of the current workspace.
    /// </summary>
    internal class PhpVersionTool(IMcpToolProvider host) : CommonMcpTool<PhpVersionTool.PhpVersionInput, PhpVersionTool.PhpVersionOutput>(host)
    {
        /// <inheritdoc />
        public override async ValueTask<PhpVersionOutput> CallAsync(PhpVersionInput arguments, List<TextContentModel> outputContent, CancellationToken ct)
        {
            // With no configured environment, the error goes into outputContent and the structured
            // result is null despite the non-nullable type. Callers must check the content list
            // before they read Version.
            var env = Host.Environment;
            if (env is null)
            {
                outputContent.Add(new TextContentModel
                {
                    Type = "error",
                    Text = "No PHP environment is configured for the current workspace.",
                });

                return default!;
            }

            // The version is taken from the environment identifier's runtime version and
            // serialized with its ToString form.
            var envId = env.Id;
            var runtimeVersion = envId.RuntimeVersion;
            return new PhpVersionOutput
            {
                Version = runtimeVersion.ToString(),
            };
        }

        protected override JsonTypeInfo<PhpVersionInput> InputTypeInfo => RpcContext.Reader.PhpVersionInput;

        protected override JsonTypeInfo<PhpVersionOutput> OutputTypeInfo => RpcContext.Writer.PhpVersionOutput;

        /// <summary>
        /// Arguments for the PHP version tool. No parameters.
        /// </summary>
        public class PhpVersionInput { }

        /// <summary>
        /// Output containing the PHP version for the current workspace.
        /// </summary>
        public class PhpVersionOutput
        {
            /// <summary>
            /// The PHP version of the current workspace.
            /// </summary>
            [JsonPropertyName("version"), JsonRequired, Description("The PHP version of the current workspace.")]
            public required string Version { get; set; }
        }
    }
}
