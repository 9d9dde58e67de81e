/*
 * Returns the diagnostics of one PHP file as a tool result. CallAsync resolves the path to a
 * workspace project and its file node, runs analysis on that node, then reads the stored parser,
 * analysis and unused-declaration errors for the file and converts them to protocol diagnostics.
 * Next to the structured array it adds one text summary to the output content, whether or not
 * problems were found.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.ControlFlow;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.LanguageServer.MCP.Protocol;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace Renvilia.PHP.LanguageServer.MCP.Tools.Analysis
{
    /// <summary>
    /// An MCP tool that retrieves problems (diagnostics/errors) of a specified PHP file.
    /// </summary>
    internal partial class GetFileProblemsTool : CommonMcpTool<GetFileProblemsTool.GetFileProblemsInputParameter, Renvilia.LanguageServer.Protocol.Diagnostic[]>
    {
        public GetFileProblemsTool(IMcpToolProvider provider) : base(provider)
        {
        }

        #region ToolInfo
        protected override System.Text.Json.Serialization.Metadata.JsonTypeInfo<GetFileProblemsInputParameter> InputTypeInfo => Renvilia.PHP.LanguageServer.Protocol.RpcContext.Reader.GetFileProblemsInputParameter;
        protected override System.Text.Json.Serialization.Metadata.JsonTypeInfo<Renvilia.LanguageServer.Protocol.Diagnostic[]> OutputTypeInfo => Renvilia.PHP.LanguageServer.Protocol.RpcContext.Writer.DiagnosticArray;
        #endregion

        public class GetFileProblemsInputParameter
        {
            [JsonPropertyName("filePath")]
            [JsonRequired]
            [Description("The path or URI of file in your workspace.")]
            public string FilePath { get; set; }
        }

        public override async ValueTask<Renvilia.LanguageServer.Protocol.Diagnostic[]> CallAsync(GetFileProblemsInputParameter argument, List<Protocol.TextContentModel> outputContent, CancellationToken cancellationToken)
        {
            // A leading file scheme is trimmed before conversion, so both a plain path and a file
            // URI are accepted.
            var fileUri = ClientUri.FromLocalPath(PathUtils.TrimFileScheme(argument.FilePath));
            Renvilia.PHP.LanguageServer.Project.WorkspaceProject container = Host.ResolveProjectContainer(fileUri);

            Renvilia.PHP.Nodes.Project.IFileInfo fileInfo = NodeUtils.GetNode(container, fileUri);

            // A file not found in the resolved project yields an error response instead of an
            // empty result.
            if (fileInfo is null)
            {
                throw new Renvilia.LanguageServer.Helpers.ErrorResponseException($"File {fileUri.Uri} couldn't be found in the workspace.");
            }

            // The cast requires the file node to be a GlobalCodeNode; another IFileInfo type would
            // raise an InvalidCastException.
            var codenode = (GlobalCodeNode)fileInfo;

            // Analysis runs before the error store is read, so the errors looked up below are
            // those stored after this pass over the file.
            container.Analysis.AnalyseNode(codenode);

            // From here on the URI is rebuilt from the parsed source unit's file path, so the
            // error lookup and the messages use that path rather than the one derived from the
            // argument.
            fileUri = ClientUri.CreateRaw(codenode.Ast.ContainingSourceUnit.FilePath);

            // A missing entry and an entry with no errors both take the no-problems branch.
            if (container.Errors.TryGetFileErrors(fileUri, out var fileErrors) && !fileErrors.IsEmpty)
            {
                // Errors are joined in parser, analysis, unused-declaration order, with a null
                // array counted as empty; for example 2 parser and 1 analysis error give 3
                // diagnostics and the text "Found 3 problem(s)".
                var allErrors = new List<CommonError>();
                allErrors.AddRange(fileErrors.ParserErrors.errors ?? CommonError.EmptyArray);
                allErrors.AddRange(fileErrors.AnalysisErrors.errors ?? CommonError.EmptyArray);
                allErrors.AddRange(fileErrors.UnusedDeclarationsErrors.errors ?? CommonError.EmptyArray);

                var diagnostics = allErrors.SelectToArray((error) => error.ToDiagnostic(codenode.GetSourceUnit()));

                outputContent.Add(new Protocol.TextContentModel()
                {
                    Text = $"Found {diagnostics.Length} problem(s) in the file {fileUri}. See the structured output for the detailed diagnostics.",
                });
                return diagnostics;
            }
            else
            {
                outputContent.Add(new Protocol.TextContentModel()
                {
                    Text = $"No problems found in the file {fileUri}.",
                });
                // The no-problems case returns an empty array rather than null, alongside its text
                // message.
                return Array.Empty<Renvilia.LanguageServer.Protocol.Diagnostic>();
            }
        }
    }
}
