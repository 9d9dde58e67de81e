using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;

namespace Renvilia.LanguageServer.Protocol.Renvilia
{
    class DidReadFileParams
    {
        public ReadFile[] files { get; set; }

        public class ReadFile
        {
            public string uri { get; set; }
            public string content { get; set; }
        }
    }

    class DiscoverTestsParams
    {
        public string phpunitxml { get; set; }
    }

    class DiscoverTodosParams
    {
        public TextDocumentIdentifier textDocument { get; set; }
    }

    /// <summary>
    /// A progress snapshot that gives totalFiles together with the number of files still waiting to
    /// be parsed and analysed, plus whether a load is pending.
    /// </summary>
    class LoadStatusParams
    {
        [JsonPropertyName("totalFiles")]
        public int TotalFiles { get; set; }

        [JsonPropertyName("pendingParse")]
        public int PendingParse { get; set; }

        [JsonPropertyName("pendingAnalysis")]
        public int PendingAnalysis { get; set; }

        [JsonPropertyName("isLoadPending")]
        public bool IsLoadPending { get; set; }
    }

    class OnUnknownSymbolParams
    {
        public string className { get; set; }
    }

    /// <summary>
    /// Represents the <c>php/resolveToken</c> command parameters.
    /// </summary>
    public class ResolveTokenParams
    {
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }

        [JsonPropertyName("source")]
        public string SourceCode { get; set; }

        [JsonPropertyName("source_is_eval")]
        public bool SourceCodeIsEval { get; set; }

        [JsonPropertyName("position")]
        public Position Position { get; set; }
    }

    /// <summary>
    /// Represents <c>php/resolveToken</c> command response body.
    /// </summary>
    public class ResolveTokenResult
    {
        public ResolveTokenResult() { }

        /// <summary>
        /// Converts the PHP text span, given as start and length, into a RangeSpan with the same
        /// start and length; for example, a span starting at 10 with length 4 gives RangeSpan(10,
        /// 4).
        /// </summary>
        public ResolveTokenResult(Tokens token, TokenCategory category, global::Renvilia.PHP.Text.Span span, int line)
        {
            Token = token;
            Category = category;
            Span = new RangeSpan(span.Start, span.Length);
            Line = line;
        }

        public Tokens Token { get; set; }
        public RangeSpan Span { get; set; }
        public int Line { get; set; }
        public TokenCategory Category { get; set; }

        public bool IsWhitespace => Category == TokenCategory.Whitespace;
        /// <summary>
        /// Phpdoc blocks count as comments as well, so a caller that filters on IsComment skips
        /// both ordinary comments and doc comments.
        /// </summary>
        public bool IsComment => Category == TokenCategory.Comment || Category == TokenCategory.Phpdoc;
    }

    struct TestCaseResult
    {
        [JsonPropertyName("suitename")]
        public string SuiteName { get; set; }

        [JsonPropertyName("classname")]
        public string ClassName { get; set; }

        [JsonPropertyName("classfile")]
        public string ClassFileName { get; set; }

        [JsonPropertyName("fnname")]
        public string MethodName { get; set; }

        [JsonPropertyName("file")]
        public string FileName { get; set; }

        [JsonPropertyName("line")]
        public int LineNumber { get; set; }

        /// <summary>
        /// Groups is written even when null, so a test without groups serialises with an explicit
        /// null instead of dropping the key.
        /// </summary>
        [JsonPropertyName("groups")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string[] Groups { get; set; }
    }

    class ValidateExpressionParams
    {
        public string expression { get; set; }
    }
}
