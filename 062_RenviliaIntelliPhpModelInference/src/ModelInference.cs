using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.IntelliPhp.Context;
using Renvilia.IntelliPhp.ModelInference.Utils;

namespace Renvilia.IntelliPhp.ModelInference
{
    /// <summary>
    /// Predicts the code that follows a context: runs the code generator and turns its generations
    /// into tokens, cut where the line's code ends.
    /// </summary>
    public abstract class ModelInference
    {
        /// <summary>
        /// The token that ends a generation, and that stands for a line break in the context.
        /// </summary>
        internal const string EndOfLine = "<eol>";

        private string? _topLiteralsPath;

        private HashSet<string> _topLiterals = new HashSet<string>(StringComparer.Ordinal);

        protected ModelInference(ICodeGenerator codeGenerator, ILogger logger)
        {
            CodeGenerator = codeGenerator ?? throw new ArgumentNullException(nameof(codeGenerator));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        protected ICodeGenerator CodeGenerator { get; }

        protected ILogger Logger { get; }

        /// <summary>
        /// A new instance on every call, so that a derived <see cref="Config"/> can change it.
        /// </summary>
        protected GenerationConfig DefaultConfig => new GenerationConfig
        {
            OutputSeqLength = 20,
            BeamSize = 5,
            NumberOfResults = 5,
            MaxContextLength = 512,
            MaxExtendedContextLength = 128,
            TerminateOnUnknownLiteral = true,
        };

        protected virtual GenerationConfig Config => DefaultConfig;

        /// <summary>
        /// The normalizer for the code generator's model; the generator must be initialized.
        /// </summary>
        public ITokenNormalizer GetNormalizer()
        {
            if (CodeGenerator.Normalizer < 0)
            {
                throw new InvalidOperationException("The code generator is not initialized.");
            }

            return new ContextTokenNormalizer(CodeGenerator.Normalizer, GetTopLiterals());
        }

        /// <summary>
        /// The literals the model knows, one a line in the file at the generator's
        /// TopLiteralsPath; read again when the path changes.
        /// </summary>
        private HashSet<string> GetTopLiterals()
        {
            var path = CodeGenerator.TopLiteralsPath;
            if (path != _topLiteralsPath)
            {
                _topLiterals = path != null && File.Exists(path)
                    ? new HashSet<string>(File.ReadAllLines(path), StringComparer.Ordinal)
                    : new HashSet<string>(StringComparer.Ordinal);
                _topLiteralsPath = path;
            }

            return _topLiterals;
        }

        /// <summary>
        /// Predicts the code after <paramref name="context"/>. A prediction ends at the end-of-line
        /// token, and before a closing brace or parenthesis that was not opened on the current line
        /// (<paramref name="openBraces"/> and <paramref name="openedParentheses"/> tell how many
        /// were). With <see cref="GenerationConfig.TerminateOnUnknownLiteral"/> it ends before an
        /// unknown literal too. With <paramref name="preferSingleQuotes"/>, double-quoted literals
        /// that read the same in single quotes get single quotes.
        /// </summary>
        protected async Task<IReadOnlyList<IPredictionTokens>> PredictAsync(
            string context,
            string? extendedContext,
            int openBraces,
            int openedParentheses,
            bool preferSingleQuotes,
            CancellationToken cancellation)
        {
            var config = Config;
            var request = new GenerationRequest
            {
                Contexts = { context },
                ExtendedContexts = extendedContext == null ? null : new List<string?> { extendedContext },
            };

            var response = await CodeGenerator.ExecuteAsync(request, config, cancellation).ConfigureAwait(false);
            var topLiterals = GetTopLiterals();
            var predictions = new List<IPredictionTokens>();
            if (response.Generations.Count == 0)
            {
                return predictions;
            }

            var generations = response.Generations[0];
            var logProbs = response.LogProbs[0];
            for (int i = 0; i < generations.Count; i++)
            {
                // The log probabilities are cumulative, so the last one is the sequence's.
                var scores = logProbs[i];
                double sequenceLogProb = scores.Length == 0 ? 0 : scores[scores.Length - 1];
                var prediction = new PredictionTokens(
                    confidence: Math.Exp(sequenceLogProb / Math.Pow(Math.Max(scores.Length, 1), Generator.LengthPenalty)),
                    sequenceConfidence: Math.Exp(sequenceLogProb));

                int braces = openBraces, parentheses = openedParentheses;
                foreach (var token in generations[i])
                {
                    if (token == EndOfLine)
                    {
                        break;
                    }

                    var literal = token.TrimStart(' ');
                    bool isLiteral = literal.Length >= 2 && (literal[0] == '\'' || literal[0] == '"') && literal[literal.Length - 1] == literal[0];
                    bool unknownLiteral = isLiteral && !topLiterals.Contains(literal);
                    if ((unknownLiteral && config.TerminateOnUnknownLiteral) || (!isLiteral && !CountBrackets(token, ref braces, ref parentheses)))
                    {
                        break;
                    }

                    var text = isLiteral && preferSingleQuotes && literal[0] == '"' && literal.IndexOfAny(DoubleQuotedSpecials, 1, literal.Length - 2) < 0
                        ? token.Substring(0, token.Length - literal.Length) + "'" + literal.Substring(1, literal.Length - 2) + "'"
                        : token;
                    prediction.Add(new PredictionToken(text, unknownLiteral));
                }

                predictions.Add(prediction);
            }

            return predictions;
        }

        /// <summary>
        /// Characters that read differently in single quotes.
        /// </summary>
        private static readonly char[] DoubleQuotedSpecials = { '$', '\\', '\'' };

        /// <summary>
        /// Counts the brackets of <paramref name="token"/>; false when it closes one that is not open.
        /// </summary>
        private static bool CountBrackets(string token, ref int braces, ref int parentheses)
        {
            foreach (var c in token)
            {
                switch (c)
                {
                    case '{': braces++; break;
                    case '(': parentheses++; break;
                    case '}': if (--braces < 0) return false; break;
                    case ')': if (--parentheses < 0) return false; break;
                }
            }

            return true;
        }
    }
}
