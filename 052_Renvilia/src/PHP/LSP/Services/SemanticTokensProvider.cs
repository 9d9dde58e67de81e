using System;
using System.Collections.Generic;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LanguageServer;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.LSP.Services
{
    internal class SemanticTokensProvider
    {
        private bool _enabled = true;

        /// <summary>
        /// The <see cref="IWorkspaceHost"/> instance.
        /// </summary>
        readonly IWorkspaceHost _host;

        /// <summary>
        /// Contains semantic tokens definition (legend) supported by the server.
        /// </summary>
        public Renvilia.LanguageServer.Protocol.SemanticTokensLegend Legend { get; }

        /// <summary>
        /// Whether the feature is enabled.
        /// </summary>
        public bool Enabled => _enabled;

        public SemanticTokensProvider(IWorkspaceHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));

            Legend = new()
            {
                TokenTypes = GetTokenTypes(),
                TokenModifiers = GetTokenModifiers()
            };
        }

        /// <summary>
        /// Gets an array of the constant names for each <see cref="SemanticTokenTypes"/>.
        /// </summary>
        static string[] GetTokenTypes()
        {
            // Must match the number of SemanticTokenTypes members; the index is the type's value
            // sent in the token data.
            int totalEntries = 23;
            string[] tokenTypesLegend = new string[totalEntries];

            for (int i = 0; i < totalEntries; i++)
            {
                // Underscores in member names become dots in the legend names.
                tokenTypesLegend[i] = ((SemanticTokenTypes)i).ToString().Replace('_', '.');
            }

            return tokenTypesLegend;
        }

        /// <summary>
        /// Gets an array of the constant names for each <see cref="SemanticTokenModifiers"/>.
        /// </summary>
        static string[] GetTokenModifiers()
        {
            // Must match the number of SemanticTokenModifiers members.
            int totalEntries = 10;
            string[] tokenModifiersLegend = new string[totalEntries];

            for (int i = 0; i < totalEntries; i++)
            {
                tokenModifiersLegend[i] = ((SemanticTokenModifiers)i).ToString();
            }

            return tokenModifiersLegend;
        }

        /// <summary>
        /// Resolves all source tokens into the LSP format.
        /// </summary>
        /// <returns></returns>
        public Renvilia.PHP.LanguageServer.Protocol.SemanticTokens ResolveTokens(Renvilia.PHP.LanguageServer.Protocol.SemanticTokensParams parameters)
            => ResolveTokens(parameters.TextDocument, null);

        /// <summary>
        /// Resolves source tokens into the LSP format in given span.
        /// </summary>
        /// <returns></returns>
        public Renvilia.PHP.LanguageServer.Protocol.SemanticTokens ResolveTokens(SemanticTokensRangeParams parameters)
            => ResolveTokens(parameters.TextDocument, parameters.Range);

        Renvilia.PHP.LanguageServer.Protocol.SemanticTokens ResolveTokens(Renvilia.LanguageServer.Protocol.TextDocumentIdentifier textDocument, Renvilia.LanguageServer.Protocol.Range? range)
        {
            if (!this.Enabled)
            {
                // semantic highlighting disabled
                return null;
            }

            var uri = (Renvilia.LanguageServer.TextDocument.ClientUri)textDocument.Uri;
            if (!NodeUtils.TryGetOpenedDocument(_host, uri, out PhpTextDocument file))
            {
                return null;
            }

            // Returns null when there is no tree, and the request then returns no tokens.
            var node = file.GetOrParse(AstVersionContract.LatestValid, nameof(SemanticTokensProvider));
            if (node is null)
            {
                return null;
            }

            using var pooled = ListPool<SourceSemanticToken>.Scoped(out var list);
            var visitor = new SemanticTokensVisitor(_host.Options, file.Project, list, range);
            visitor.VisitGlobalCode(node.Ast);

            // Tokens are in content coordinates; the mapping turns them into source-document
            // positions.
            uint[] data = GetData(node.GetTextMapping().GetValueOrDefault(), list);
            return new Renvilia.PHP.LanguageServer.Protocol.SemanticTokens() { data = data };
        }

        /// <summary>
        /// Converts the given list of tokens from its text positions into a sequence of items in the result uint[] <paramref name="data"/>:
        /// each token represented by [<c>deltaLine</c>, <c>deltaStartChar</c>, <c>length</c>, <c>tokenType</c>, <c>tokenModifiers</c>].
        /// </summary>
        uint[] GetData(TextMapping mapping, List<SourceSemanticToken> tokens)
        {
            // sort tokens by their text position:
            tokens.Sort((m, n) => m.span.Start - n.span.Start);

            var data = new uint[tokens.Count * 5];
            int dataIndex = 0;

            var prevPosition = new Renvilia.LanguageServer.Protocol.Position(0, 0);

            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];
                var mapped = mapping.MapToSourcePosition(t.span.Start);

                // Tokens that fail to map, or start at the same place as the previous token, are
                // skipped, so the array may be shorter.
                if (!mapped.Equals(default) && !mapped.Equals(prevPosition))
                {
                    data[dataIndex + 0] = (uint)(mapped.Line - prevPosition.Line);
                    // On a new line the character is absolute; on the same line it is relative,
                    // e.g. chars 4 then 10 give 6.
                    data[dataIndex + 1] = (uint)(mapped.Line > prevPosition.Line ? mapped.Character : (mapped.Character - prevPosition.Character));
                    data[dataIndex + 2] = (uint)t.span.Length;
                    data[dataIndex + 3] = (uint)t.type;
                    data[dataIndex + 4] = t.modifiers.mask;
                    dataIndex += 5;
                    prevPosition = mapped;
                }
            }

            // trim to size if needed
            if (data.Length != dataIndex)
            {
                // Skipped tokens leave unused slots, which must not reach the client.
                Array.Resize(ref data, dataIndex);
            }

            //
            return data;
        }
    }

    /// <summary>
    /// A token in content coordinates before conversion to the LSP delta encoding.
    /// </summary>
    internal struct SourceSemanticToken
    {
        public Span span;
        public SemanticTokenTypes type;
        public SemanticTokenModifiersValue modifiers;

        public override string ToString()
        {
            return $"[{span.Start}..{span.End}]: {type}";
        }
    }
}
