/*
 * Adapts the base model inference to editor compose requests. It loads model info, builds the
 * extended context with the normalizer, appends the editor suffix, and asks for predictions. It
 * then drops short predictions, ranks by confidence and then sequence confidence, and applies the
 * namespace rule. Each remaining prediction becomes a snippet that must pass validation before it
 * is added as a ComposeItem. Errors are logged rather than thrown, and the result reports whether
 * any item was added.
 */
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.IntelliPhp.Context;
using Renvilia.IntelliPhp.Context.PredictionValidator;
using Renvilia.IntelliPhp.ModelInference;
using Renvilia.IntelliPhp.ModelInference.Utils;
using Renvilia.PHP.Syntax;
using Renvilia.Text.Snippets;
using Renvilia.VisualStudio.IntelliPhp.Helpers;
using PHP.VisualStudio.Language.Editor.ComposeLens;
using PHP.VisualStudio.Language.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.IntelliPhp
{
    class PhpModelInference : ModelInference
    {
        public const int MinPredictedTokenLength = 2;

        public const int MaxTokensInContext = 512;

        /// <summary>
        /// Overrides the defaults: output sequence length 15, context length 256, and generation
        /// does not stop at unknown-literal tokens, so those can later become placeholders.
        /// </summary>
        protected override GenerationConfig Config
        {
            get
            {
                var config = DefaultConfig;
                config.OutputSeqLength = 15;
                config.MaxContextLength = 256;
                config.TerminateOnUnknownLiteral = false;
                return config;
            }
        }

        /// <summary>
        /// The cast cannot fail for instances built here, because the constructor only accepts a
        /// CodeGeneratorService.
        /// </summary>
        protected new CodeGeneratorService CodeGenerator => (CodeGeneratorService)base.CodeGenerator;

        /// <summary>
        /// Predictions below this confidence are shown only when the typed text matches them; see
        /// EnablePredicate below.
        /// </summary>
        public static readonly double ConfidenceThreshold = 0.25;


        public PhpModelInference(
            CodeGeneratorService codeGenerator,
            ILogger logger)
            : base(codeGenerator, logger)
        {
        }

        public async Task<bool> PredictAsync(IComposeContext context, IList<ComposeItem> result, CancellationToken cancellation)
        {
            int itemsAdded = 0;

            try
            {
                Logger.LogMessage("----------------------");
                Logger.LogMessage("Prediction requested");

                // Model info must be present before GetNormalizer is used; once loaded, this call
                // returns without a request.
                await CodeGenerator.InitializeAsync();

                // Without an extended context no prediction runs and false is returned.
                if (!context.TryGetExtendedContext(GetNormalizer(), out var extended))
                {
                    return false;
                }

                // The suffix joins the model input here and is later put in front of each item's
                // text, so the inserted text starts with the same suffix.
                string primary = extended.PrimaryContext.WithSuffix(context.Suffix, out var suffix);
                DateTime start = DateTime.UtcNow;
                var predictions = await PredictAsync(
                    primary,
                    extended.SecondaryContext,
                    extended.OpenBracesOnCurrentLine,
                    extended.OpenedParenthesesOnCurrentLine,
                    extended.PreferSingleQuotes,
                    cancellation);
                TimeSpan aiElapsed = DateTime.UtcNow - start;
                start = DateTime.UtcNow;

                // Keeps predictions whose tokens total at least two characters, so "$x" passes and
                // "a" is dropped; this also guarantees at least one token for First() in
                // FilterNamespace. The query is lazy and is re-run by each Contains below.
                var sortedFilteredPredictions =
                    predictions.Where(prediction => prediction.Sum(t => t.Text.Length) >= MinPredictedTokenLength);
                Logger.LogMessage($"Predictions (took {aiElapsed}):");
                // Every raw prediction is logged, with "x " marking those dropped by the length
                // filter.
                foreach (var prediction in predictions)
                {
                    var status = sortedFilteredPredictions.Contains(prediction) ? "  " : "x ";
                    var confidence = Math.Round(prediction.Confidence, 2);
                    var sequenceConfidence = Math.Round(prediction.SequenceConfidence, 2);
                    Logger.LogMessage($"{status} [{confidence}, {sequenceConfidence}] {prediction.GetText()}");
                }

                var sortedFilteredPredictionsList = sortedFilteredPredictions
                    .OrderByDescending(p => p.Confidence)
                    .ThenByDescending(p => p.SequenceConfidence)
                    .ToList();

                sortedFilteredPredictionsList = FilterNamespace(extended.PrimaryContext, sortedFilteredPredictionsList).ToList();

                foreach (var prediction in sortedFilteredPredictionsList)
                {
                    var snippet = prediction.AsSnippet(out var placeholders);
                    // Validation uses the plain text, with placeholders left out, and drops a
                    // prediction that repeats the code after the cursor.
                    var validator = new SimplePredictionValidator(context, snippet.GetPlainText(false), duplicateFilter: true);
                    if (validator.Validate(out var errorMessage))
                    {
                        // Example: confidence 0.37 gives score 37. On the snippet path, "$" in the
                        // suffix is escaped to "\$", because TextMate syntax uses $ for tab stops;
                        // the plain path uses the suffix as it is.
                        var item = placeholders > 0
                            ? new ComposeItem(SnippetDefinition.FromTexMate(suffix.Replace("$", "\\$") + snippet.GetTexMateSnippet()), (int)(prediction.Confidence * 100), null)
                            : new ComposeItem(suffix + snippet.GetPlainText(false), (int)(prediction.Confidence * 100), null);
                        // Example: with confidence 0.1 and snippet "echo $x;", typing "ec" enables
                        // the item, while "$" alone or an empty input does not.
                        item.EnablePredicate = _ =>
                                // either confidence is high enough
                                prediction.Confidence >= ConfidenceThreshold
                                // or there is an applicable suggestion
                                || (!_.IsEmpty && !(_.Length == 1 && _[0] == '$') && snippet.GetPlainText(false).AsSpan().Trim().StartsWith(_, StringComparison.OrdinalIgnoreCase));
                        result.Add(item);
                        itemsAdded++;
                    }
                    else
                    {
                        Logger.LogMessage(errorMessage);
                    }
                }

                Logger.LogMessage($"Filtering took {DateTime.UtcNow - start}");
            }
            catch (OperationCanceledException)
            {
                // Neither cancellation nor failure reaches the caller; the return value reflects
                // only the items added before it happened.
                Logger.LogMessage("Prediction cancelled.");
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Prediction failed due to " + ex.Message + ".");
            }

            return itemsAdded != 0;
        }

        /// <summary>
        /// When the primary context's trimmed end is "namespace", ignoring case, no prediction
        /// survives. Otherwise only predictions whose first token is exactly "namespace" are
        /// dropped, using a case-sensitive comparison.
        /// </summary>
        private static IEnumerable<IPredictionTokens> FilterNamespace(
            string context,
            IEnumerable<IPredictionTokens> sortedFilteredPredictions)
        {
            // if the previous token is 'namespace', do not suggest anything that is not a backslash.
            if (context.TrimEnd().EndsWithOrdinalIgnoreCase("namespace"))
            {
                return Enumerable.Empty<IPredictionTokens>();
            }

            return sortedFilteredPredictions.Where(x => x.First().Text != "namespace");
        }
    }
}
