/*
 * Runs beam-search text generation over an ONNX model on the CPU. The constructor unpacks the
 * model folder from its .zip when needed, reads sizes from the metadata, builds the session and
 * tokenizer, resolves the end token and runs one warm-up request. Execute times ExecuteRequest,
 * which runs Preprocess to tokenize, truncate and left-pad each context, then
 * BeamAutoregressiveGeneration. That loop feeds UpdateOnnxInputs to the session each step and
 * replaces every per-step array with the session outputs. GetPredictions then slices each beam's
 * tokens from the final history, cuts them and keeps only those whose length-normalized score
 * clears the metadata threshold.
 */
using Renvilia.PHP.Syntax;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using static Renvilia.IntelliPhp.ModelInference.ONNXSessionExtension;
using static Renvilia.IntelliPhp.ModelInference.OnnxSessionFactory;
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using static Renvilia.PHP.Syntax.ListUtils;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.IntelliPhp.BlingFire;

namespace Renvilia.IntelliPhp.ModelInference
{
    internal class Generator
    {
        /// <summary>
        /// Exponent on the prediction length when GetPredictions normalizes a score; a cut at index
        /// 3 divides by 4^0.999 ≈ 3.9945 rather than 4.
        /// </summary>
        public const double LengthPenalty = 0.999;

        /// <summary>
        /// Set only by InitializeFromMetadata. _layers fixes how many past_N inputs are sent and
        /// where the non-cache outputs start in the session result.
        /// </summary>
        private int _layers;
        private int _attentionHeads;
        private int _embeddingSize;
        private double _confidenceTreshold;
        /// <summary>
        /// Caps the combined input in PrepareExtendedContext, together with the requested output
        /// length.
        /// </summary>
        private int _maxModelInputs;

        private readonly InferenceSession _inferenceSession;
        private readonly BlingFireTokenizer _tokenizer;
        private readonly string _pathToLiterals;
        /// <summary>
        /// Copied from metadata and only exposed through Normalizer; nothing in this class reads
        /// it.
        /// </summary>
        private int _normalizer;

        public int Normalizer => _normalizer;

        public string TopLiteralsPath => _pathToLiterals;

        /// <summary>
        /// Builds the named inputs for one step over batchSize * beamSize rows, where beamSize is 1
        /// on the first step. It rewrites attentionMasks and positionIds in place, so the caller
        /// must pass arrays with one slot per row. It does not copy the other arrays; it wraps them
        /// in tensors.
        /// </summary>
        public ONNXInputContainer UpdateOnnxInputs(
            long[] tokensIds,
            float[][] attentionMasks,
            long[] positionIds,
            Tensor<float>[] pastLayers,
            long[] beamSelectIdx,
            float[] logProbs,
            bool[] unfinishedSents,
            long[] pastStepsResults,
            float[] pastLogProbs,
            int[] contextLengths,
            int batchSize,
            int contextLength,
            int maxContextLength,
            int beamSize,
            int step)
        {
            ONNXInputContainer onnxInputContainer = new();

            for (var idxBatch = 0; idxBatch < batchSize * beamSize; idxBatch++)
            {
                // Each row's mask has zeros for left padding, ones for its context, and one more 1
                // per generated token. For example, maxContextLength 5, a context of 3 and step 3
                // give [0,0,1,1,1,1,1], which is width maxContextLength + step - 1. Rows of one
                // batch item share a context, hence idxBatch / beamSize.
                attentionMasks[idxBatch] = Enumerable.Repeat(0F, maxContextLength - contextLengths[idxBatch / beamSize])
                    .Concat(Enumerable.Repeat(1F, contextLengths[idxBatch / beamSize]))
                    .Concat(Enumerable.Repeat(1F, step - 1))
                    .ToArray();
                // Step 1 keeps the padded position ids from Preprocess. Later steps give each row
                // a single position of contextLength + step - 3, so a context of 3 at step 2
                // yields 2.
                if (step > 1)
                {
                    positionIds[idxBatch] = ((contextLengths[idxBatch / beamSize] - 1) + step - 1);

                    positionIds[idxBatch] -= 1;
                }
            }

            // contextLength is the full padded width on step 1 and 1 afterwards, so tokensIds must
            // hold rows * contextLength values in row-major order.
            onnxInputContainer.InputContainer.Add(
                NamedOnnxValue.CreateFromTensor<long>("input_ids", new DenseTensor<long>(
                    tokensIds,
                    new[] { batchSize * beamSize, contextLength })));

            onnxInputContainer.AddInput("attention_mask", attentionMasks);

            onnxInputContainer.InputContainer.Add(
                 NamedOnnxValue.CreateFromTensor<long>("position_ids", new DenseTensor<long>(
                     positionIds,
                     new[] { batchSize * beamSize, contextLength })));

            // A single-row tensor with one entry per beam row.
            onnxInputContainer.InputContainer.Add(
                NamedOnnxValue.CreateFromTensor<long>("beam_select_idx", new DenseTensor<long>(
                    beamSelectIdx,
                    new[] { 1, batchSize * beamSize })));

            // Log probabilities and unfinished flags use a [batchSize, beamSize] shape. Their
            // arrays need exactly that many entries.
            onnxInputContainer.InputContainer.Add(
                NamedOnnxValue.CreateFromTensor<float>("input_log_probs", new DenseTensor<float>(
                    logProbs,
                    new[] { batchSize, beamSize })));

            onnxInputContainer.InputContainer.Add(
                NamedOnnxValue.CreateFromTensor<bool>("input_unfinished_sents", new DenseTensor<bool>(
                    unfinishedSents,
                    new[] { batchSize, beamSize })));

            // The width uses maxContextLength for every row, since all rows are left-padded to
            // the longest context.
            onnxInputContainer.InputContainer.Add(
                NamedOnnxValue.CreateFromTensor<long>("prev_step_results", new DenseTensor<long>(
                    pastStepsResults,
                    new[] { batchSize * beamSize, maxContextLength + step - 1 })));

            // The score history grows by one column per step, so its width equals step.
            onnxInputContainer.InputContainer.Add(
                NamedOnnxValue.CreateFromTensor<float>("prev_step_scores", new DenseTensor<float>(
                    pastLogProbs,
                    new[] { batchSize * beamSize, step })));

            // The cache inputs are named past_0 to past_{_layers-1}, in the order of the
            // pastLayers array.
            for (var layer = 0; layer < _layers; layer++)
            {
                onnxInputContainer.InputContainer.Add(NamedOnnxValue.CreateFromTensor<float>($"past_{layer}", pastLayers[layer]));
            }

            return onnxInputContainer;
        }

        /// <summary>
        /// Returns the first-step inputs. Token ids, position ids and masks are left-padded to the
        /// longest context. There is one empty cache tensor per layer. Beam index, log prob,
        /// unfinished flag and past score arrays hold one entry per batch item, because the first
        /// step runs one beam per item.
        /// </summary>
        public (
            long[][],
            long[][],
            float[][],
            Tensor<float>[],
            long[],
            float[],
            bool[],
            float[])
            Preprocess(GenerationRequest request, GenerationConfig config)
        {
            var batchSize = request.Contexts.Count;

            // Each parallel iteration writes only its own slot, so the shared array needs no
            // locking.
            long[][] batchedInputIds = Enumerable.Repeat(Array.Empty<long>(), request.Contexts.Count).ToArray();
            Parallel.For(0, batchSize, batchIdx =>
            {
                // The extended-context path runs only when the list exists and this item's entry
                // is non-empty.
                if (request.ExtendedContexts == null || string.IsNullOrEmpty(request.ExtendedContexts[batchIdx]))
                {
                    int[] encodedContext;
                    if (!config.SuffixToken.HasValue)
                    {
                        encodedContext = _tokenizer.Encode(request.Contexts[batchIdx] ?? string.Empty);
                    }
                    else
                    {
                        // With a suffix token, the context is encoded with suffixLength 1. The
                        // last element of the result is then overwritten with the configured
                        // token.
                        encodedContext = _tokenizer.Encode(request.Contexts[batchIdx] ?? string.Empty, suffixLength: 1);
                        encodedContext[encodedContext.Length - 1] = config.SuffixToken.Value;
                    }

                    // Keeps the last MaxContextLength tokens. A 300-token context with a limit of
                    // 256 skips the first 44.
                    var lengthOffset = Math.Max(0, encodedContext.Length - config.MaxContextLength);
                    batchedInputIds[batchIdx] = encodedContext.Skip(lengthOffset).Select(i => (long)i).ToArray();
                }
                else
                {
                    PrepareExtendedContext(request, config, batchIdx, batchedInputIds);
                }
            });

            // Enumerable.Max throws on an empty sequence, so a request with no contexts fails
            // here.
            var maxInputLength = batchedInputIds.Max(arr => arr.Length);
            long[][] positionIds = Enumerable.Repeat(Array.Empty<long>(), batchSize).ToArray();
            long[][] tokenIds = Enumerable.Repeat(Array.Empty<long>(), batchSize).ToArray();
            // One shared 0..max-1 range; each row takes its first inputLength values.
            long[] positionIdRange = Enumerable.Range(0, maxInputLength).Select(i => (long)i).ToArray();
            float[][] attentionMask = Enumerable.Repeat(Array.Empty<float>(), batchSize).ToArray();

            Parallel.For(0, batchSize, batchIdx =>
            {
                var inputLength = batchedInputIds[batchIdx].Length;

                // Left-pads with token 0. A row of 3 tokens padded to 5 becomes [0,0,t0,t1,t2]
                // with positions [0,0,0,1,2]. BeamAutoregressiveGeneration later recovers the
                // length 3 from the last position.
                tokenIds[batchIdx] = Enumerable.Repeat(0L, maxInputLength - inputLength)
                    .Concat(batchedInputIds[batchIdx]).ToArray();
                positionIds[batchIdx] = Enumerable.Repeat(0L, maxInputLength - inputLength)
                    .Concat(positionIdRange.Take(inputLength)).ToArray(); //creates [0,...,0,0,1,2,3,...n-1]

                //Attention Mask are 1s without paddings. Then we fill the gap with zeros.
                attentionMask[batchIdx] = Enumerable.Repeat(0F, maxInputLength - inputLength)
                    .Concat(Enumerable.Repeat(1F, inputLength))
                    .ToArray();
            });

            // The fourth dimension is 0, so each cache holds no data yet. The last dimension is
            // the per-head size; for example, embedding 768 with 12 heads gives 64.
            int[] kvCacheDim = { 2, batchSize, _attentionHeads, 0, _embeddingSize / _attentionHeads };
            // Enumerable.Repeat yields the same tensor instance for every layer. This is harmless
            // here only because the tensor is empty and is replaced after the first step.
            Tensor<float>[] initialCache = Enumerable
                .Repeat(new DenseTensor<float>(Array.Empty<float>(), kvCacheDim), _layers)
                .ToArray();   // empty tensor for each layer
            var beamSelectIdx = Enumerable.Repeat(0L, batchSize).ToArray();
            var logProbs = Enumerable.Repeat(0F, batchSize).ToArray();
            var unfinishedSentences = Enumerable.Repeat(true, batchSize).ToArray();
            var pastLogProbs = Enumerable.Repeat(0F, batchSize).ToArray();

            return (
                tokenIds,
                positionIds,
                attentionMask,
                initialCache,
                beamSelectIdx,
                logProbs,
                unfinishedSentences,
                pastLogProbs
            );
        }

        /// <summary>
        /// Splits the MaxExtendedContextLength budget so that the context tail gets
        /// MaxContextLength tokens and the extended tail gets the rest. If one side is shorter than
        /// its share, the other side takes the leftover. For example, with budget 1000 and context
        /// share 256, a 400-token context and a 100-token extended context give extended 100 and
        /// context up to 900, so all 400 context tokens stay.
        /// </summary>
        private void PrepareExtendedContext(GenerationRequest request, GenerationConfig config, int batchIdx, long[][] batchedInputIds)
        {
            if (request.ExtendedContexts == null)
            {
                // Runs inside Parallel.For in Preprocess, so this exception reaches the caller
                // wrapped in an AggregateException.
                throw new InvalidOperationException($"Cannot run {nameof(PrepareExtendedContext)} when ExtendedContext is null.");
            }
            var encodedExtendedContex = _tokenizer.Encode(request.ExtendedContexts[batchIdx] ?? string.Empty);
            var encodedContex = _tokenizer.Encode(request.Contexts[batchIdx] ?? string.Empty);

            int maxContextLength = config.MaxContextLength;
            int maxExtendedContextLength = config.MaxExtendedContextLength - maxContextLength;

            // For example, 2048 model inputs with OutputSeqLength 64 leave 1985.
            int availableInputLength = _maxModelInputs - config.OutputSeqLength + 1;

            // This checks the configured budget, not the actual token counts, so an oversized
            // config fails even for short inputs.
            if (config.MaxExtendedContextLength > availableInputLength)
            {
                throw new IndexOutOfRangeException($"Context size cannot be more than {availableInputLength}.");
            }

            // The context fills its share while the extended tail is short, so the context grows
            // into the unused space.
            if (encodedContex.Length >= maxContextLength && encodedExtendedContex.Length < maxExtendedContextLength)
            {
                maxExtendedContextLength = encodedExtendedContex.Length;
                maxContextLength = config.MaxExtendedContextLength - maxExtendedContextLength;
            }
            else if (encodedContex.Length < maxContextLength && encodedExtendedContex.Length >= maxExtendedContextLength)
            {
                maxContextLength = encodedContex.Length;
                maxExtendedContextLength = config.MaxExtendedContextLength - maxContextLength;
            }

            var contextOffset = Math.Max(0, encodedContex.Length - maxContextLength);
            var contextPart = encodedContex.Skip(contextOffset).Select(i => (long)i);

            var extendedContextOffset = Math.Max(0, encodedExtendedContex.Length - maxExtendedContextLength);
            var extendedContextPart = encodedExtendedContex.Skip(extendedContextOffset).Select(i => (long)i);

            // The extended tokens come first and the context tokens end the sequence.
            batchedInputIds[batchIdx] = extendedContextPart.Concat(contextPart).ToArray();
        }

        /// <summary>
        /// Native library loading is attempted, and any exception from it is discarded before the
        /// constructor runs. No cancellation token is passed here, so warm-up cannot be cancelled
        /// through this path.
        /// </summary>
        public static Generator Create(string modelPath, CancellationToken cancellationToken = default)
        {
            try
            {
                NativeDllLoader.Load();
            }
            catch { }

            return new Generator(modelPath, cancellationToken);
        }

        /// <summary>
        /// -1 marks the end token as unset. Metadata may set it; otherwise InitializeEosToken looks
        /// it up through the tokenizer.
        /// </summary>
        int _eosToken = -1;
        /// <summary>
        /// The order matters here. The metadata must load first because it sets the layer, head and
        /// size values the session inputs and warm-up depend on. The tokenizer must exist before
        /// InitializeEosToken. Cancellation during warm-up is swallowed, so the object is still
        /// built.
        /// </summary>
        public Generator(string modelPath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var modelInfo = PrepareModelInfo(modelPath);
            InitializeFromMetadata(modelInfo.Metadata);
            _pathToLiterals = modelInfo.Literals;
            _inferenceSession = BuildInferenceSession(modelInfo.Model, ProcessorType.CPU);
            _tokenizer = new BlingFireTokenizer(modelInfo.Tokenizer, modelInfo.Vocabulary);
            InitializeEosToken();
            try
            {
                Warmup(cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Runs one fixed request through the whole pipeline and discards the result.
        /// </summary>
        private void Warmup(CancellationToken cancellationToken)
        {
            Execute(input: SampleRequest, config: new GenerationConfig
            {
                OutputSeqLength = 10,
                BeamSize = 4,
                MaxContextLength = 256
            }, cancellationToken);
        }

        /// <summary>
        /// Tries "&lt;eol&gt;" and then "&lt;/s&gt;", and accepts either one only if it encodes to
        /// exactly one token.
        /// </summary>
        private void InitializeEosToken()
        {
            if (_eosToken != -1)
            {
                return;
            }
            var eos = _tokenizer.Encode("<eol>");
            if (eos == null || eos.Length != 1)
            {
                eos = _tokenizer.Encode("</s>");
                if (eos == null || eos.Length != 1)
                {
                    throw new ApplicationException("Models tokenizer is missing end of sequence token.");
                }
            }
            _eosToken = eos.Single();
        }

        private static ModelInfo PrepareModelInfo(string modelPath, bool overwrite = false)
        {
            if (modelPath == null)
            {
                throw new ArgumentNullException(nameof(modelPath));
            }
            // A path such as models/php.zip or models/php both become models/php, the folder the
            // model is unpacked into.
            modelPath = Path.ChangeExtension(modelPath, null); //strips extensions if included
            // The non-short-circuit | still evaluates Directory.Exists when overwrite is true.
            // Both operands are side-effect free, so the outcome is the same.
            if (!Directory.Exists(modelPath) | overwrite)
            {
                var zipFile = Path.ChangeExtension(modelPath, "zip");
                if (File.Exists(zipFile))
                {
                    try
                    {
                        // Any existing folder is removed before extraction. A failed delete,
                        // including the missing-folder case, is ignored.
                        Directory.Delete(modelPath, true);
                    }
                    catch { }
                    ZipFile.ExtractToDirectory(zipFile, modelPath);
                }
                else
                {
                    throw new FileNotFoundException("Model .zip file is missing.", zipFile);
                }
            }
            return ModelInfo.Create(modelPath);
        }

        private void InitializeFromMetadata(string metadataPath)
        {
            // A JSON null deserializes to null and is turned into an ApplicationException.
            // Malformed JSON still throws from JsonSerializer itself.
            ModelMetaData metadata = JsonSerializer.Deserialize<ModelMetaData>(File.ReadAllText(metadataPath)) ?? throw new ApplicationException("Model's metadata is in wrong format!");
            _layers = metadata.Layers;
            _attentionHeads = metadata.AttentionHeads;
            _embeddingSize = metadata.EmbeddingSize;
            _confidenceTreshold = metadata.ConfidenceThreshold;
            _normalizer = metadata.Normalizer;
            _maxModelInputs = metadata.MaxInputs;

            // An end token given in metadata takes precedence over the tokenizer lookup in
            // InitializeEosToken.
            if (metadata.Eos != null)
            {
                _eosToken = metadata.Eos.Value;
            }
        }

        /// <summary>
        /// Repeats session steps until every row is finished or OutputSeqLength steps have run.
        /// Each step's outputs become the next step's inputs. It then converts the final token and
        /// score history into at most numberOfResults generations per batch item, plus optional
        /// timings.
        /// </summary>
        public GenerationResponse BeamAutoregressiveGeneration(
            Stopwatch timer,
            long[][] tokenIds,
            long[][] positionIds,
            float[][] attentionMasks,
            Tensor<float>[] pastLayers,
            long[] beamSelectIdx,
            float[] logProbs,
            bool[] unfinishedSentences,
            float[] pastLogProbs,
            GenerationConfig config,
            bool enableDebugInfo,
            CancellationToken cancellationToken)
        {
            double tPostProcessing = 0;
            double tOnnxExecution = 0;
            var t0 = timer.Elapsed.TotalMilliseconds;
            var tUpdateOnnxInputs = timer.Elapsed.TotalMilliseconds - t0;

            // Because padding is on the left, the last position id plus one gives the real context
            // length, so [0,0,0,1,2] gives 3. An empty row gives 0.
            var contextLengths = positionIds.Select(arr => arr.Length == 0 ? 0 : (int)arr.Last() + 1).ToArray();
            var tokensIds = tokenIds.SelectMany(x => x).ToList();
            var originalPositionIds = positionIds.SelectMany(x => x).ToArray();
            // The history starts as the padded prompts. This matches the prev_step_results width
            // of maxContextLength at step 1.
            var pastStepResults = tokensIds.ToArray();

            int outputSeqLength = config.OutputSeqLength;
            int beamSize = config.BeamSize;
            // Values of zero or less, or above the beam size, fall back to the beam size. With
            // beam 4, a value of 0 becomes 4 and a value of 2 stays 2.
            int numberOfResults = config.NumberOfResults <= 0 || config.NumberOfResults > beamSize ? beamSize : config.NumberOfResults;
            int batchSize = tokenIds.GetLength(0);
            int maxContextLength = contextLengths.Max();

            List<List<List<string>>> predictions = new();
            List<List<List<float>>> subtokenScores = new();
            for (int i = 0; i < batchSize; i++)
            {
                predictions.Add(new List<List<string>>());
                subtokenScores.Add(new List<List<float>>());
            }

            int contextLength = maxContextLength;
            int step = 1; // step 1 uses context tokens from ONNXInput

            // With no tokens at all, the response holds a single empty generation and log-prob
            // list, whatever the batch size.
            if (tokensIds.Count == 0)
            {
                return new(maxContextLength)
                {
                    Generations = { new List<string[]>() },
                    LogProbs = { new List<float[]>() }
                };
            }

            bool end = false;
            // The first step runs one beam per item. From the second step on, every row is
            // expanded to beamSize.
            int maxBeamSize = 1;
            while (!end)
            {
                cancellationToken.ThrowIfCancellationRequested();
                t0 = timer.Elapsed.TotalMilliseconds;
                var onnxInputContainer = UpdateOnnxInputs(
                    tokensIds.ToArray(),
                    attentionMasks,
                    originalPositionIds,
                    pastLayers,
                    beamSelectIdx,
                    logProbs,
                    unfinishedSentences,
                    pastStepResults,
                    pastLogProbs,
                    contextLengths,
                    batchSize,
                    contextLength,
                    maxContextLength,
                    maxBeamSize,
                    step);

                tUpdateOnnxInputs += timer.Elapsed.TotalMilliseconds - t0;

                var tt0 = timer.Elapsed.TotalMilliseconds;

                // The code relies on this output order: index 0 holds the next tokens, 1.._layers
                // the caches, then beam selection, log probs, unfinished flags, token history and
                // score history.
                NamedOnnxValue[] outputs = _inferenceSession.Run(onnxInputContainer).ToArray<NamedOnnxValue>();
                // Becomes the next step's input_ids, with one token per beam row.
                tokensIds = outputs[0].AsTensor<long>().Reshape(new[] { batchSize * beamSize, 1 }).ToList();
                beamSelectIdx = outputs[_layers + 1].AsTensor<long>().ToArray();
                // These are fresh arrays for UpdateOnnxInputs to fill, now sized for every beam
                // row.
                originalPositionIds = new long[batchSize * beamSize];

                attentionMasks = new float[batchSize * beamSize][];
                logProbs = outputs[_layers + 2].AsTensor<float>().ToArray();

                unfinishedSentences = outputs[_layers + 3].AsTensor<bool>().ToArray();
                pastStepResults = outputs[_layers + 4].AsTensor<long>().ToArray();
                pastLogProbs = outputs[_layers + 5].AsTensor<float>().ToArray();

                // The placeholders are replaced at once by clones of each layer's cache output.
                Tensor<float>[] kvCache = Enumerable.Repeat(new DenseTensor<float>(0), _layers).ToArray();
                pastLayers = kvCache;
                for (int i = 1; i <= _layers; ++i)
                {
                    pastLayers[i - 1] = outputs[i].AsTensor<float>().Clone();
                }

                tOnnxExecution += timer.Elapsed.TotalMilliseconds - tt0;

                // After the first step, only the newest token is fed in, so the input width drops
                // to 1.
                contextLength = 1;
                maxBeamSize = beamSize;

                // step is incremented after this check. A run that stops at OutputSeqLength 10
                // leaves step at 11, which GetPredictions uses to read 10 generated tokens.
                end = !unfinishedSentences.Contains(true) || step == outputSeqLength;

                step += 1;
            }

            GetPredictions(pastLogProbs, contextLengths, pastStepResults, beamSize, batchSize, predictions, subtokenScores, step);

            cancellationToken.ThrowIfCancellationRequested();

            var tIntermediate = timer.Elapsed.TotalMilliseconds;

            GenerationResponse response = new(maxContextLength);
            for (int batch = 0; batch < batchSize; batch++)
            {
                response.Generations.Add(new List<string[]>());
                response.LogProbs.Add(new List<float[]>());
            }

            Parallel.For(0, batchSize, batchIdx =>
            {
                // Takes the first numberOfResults non-empty beams in beam order. Beams that
                // GetPredictions left empty are skipped, so fewer results can be returned.
                int numberOfCompletedPredictions = 0;
                for (int i = 0; i < predictions[batchIdx].Count; i++)
                {
                    if (predictions[batchIdx][i].Count > 0)
                    {
                        response.Generations[batchIdx].Add(predictions[batchIdx][i].ToArray());
                        response.LogProbs[batchIdx].Add(subtokenScores[batchIdx][i].ToArray());
                        numberOfCompletedPredictions++;
                        if (numberOfCompletedPredictions == numberOfResults)
                        {
                            break;
                        }
                    }
                }
            });

            tPostProcessing += (timer.Elapsed.TotalMilliseconds - tIntermediate);
            if (enableDebugInfo)
            {
                response.DebugInfo.UpdateOnnxInputs = tUpdateOnnxInputs;
                response.DebugInfo.Onnx = tOnnxExecution;
                response.DebugInfo.Postprocessing = tPostProcessing;
            }
            return response;
        }

        /// <summary>
        /// Fills one prediction per beam for each of the length batch items. Each prediction is cut
        /// at the first end token or, failing that, at the last punctuation-ending piece. A
        /// prediction is stored only if its normalized score beats the threshold; otherwise the
        /// slot stays empty.
        /// </summary>
        private void GetPredictions(float[] pastLogProbs,
            int[] contextLengths,
            long[] pastStepResults,
            int beamSize,
            int length,
            List<List<List<string>>> predictions,
            List<List<List<float>>> subtokenScores,
            int step)
        {
            // Equals the padded width from Preprocess when at least one context is non-empty.
            int paddedContextLength = contextLengths.Max();
            for (int i = 0; i < length; ++i)
            {
                for (int k = 0; k < beamSize; ++k)
                {
                    if (predictions[i].Count < k + 1)
                    {
                        predictions[i].Add(new List<string>());
                        subtokenScores[i].Add(new List<float>());
                    }

                    // Only empty slots are filled, so a beam rejected by the threshold stays
                    // empty.
                    if (predictions[i][k].Count == 0)
                    {
                        // This slices the generated tokens for beam k out of the flattened
                        // history, where each row holds the padded context plus step - 1
                        // generated tokens. The row index is i * beamSize + k.
                        List<long> currentPreds = pastStepResults.ToList()
                            .GetRange((i * beamSize + k) * (paddedContextLength + step - 1) + paddedContextLength,
                            step - 1);
                        // Each score row has step entries. The first entry is skipped and the next
                        // step - 1 are taken, one per generated token.
                        List<float> currentScores = pastLogProbs.ToList()
                            .GetRange((i * beamSize + k) * step + 1,
                            step - 1);

                        int indexOfEndOfLine = GetIndexOfFirstEndOfLine(currentPreds, _eosToken);
                        // Keeps tokens up to and including the first end token, or every token if
                        // there is none.
                        currentPreds = currentPreds.GetRange(0, indexOfEndOfLine + 1);
                        currentScores = currentScores.GetRange(0, indexOfEndOfLine + 1);

                        // The decoded pieces are indexed in step with currentPreds, one per token.
                        var stringedPreds = _tokenizer.Decode(currentPreds.Select(val => (int)val));

                        int indexOfPunctuationChar = indexOfEndOfLine;
                        // If the kept tokens do not end with the end token, the cut moves back to
                        // the last piece ending in punctuation, or to index 0 if there is none.
                        if (currentPreds[indexOfEndOfLine] != _eosToken)
                        {
                            indexOfPunctuationChar = GetLastPunctuationCharIndex(stringedPreds);
                        }

                        // For example, a score of -1.2 at index 3 gives exp(-1.2 / 3.9945) ≈ 0.74.
                        // The prediction is kept only if that exceeds the metadata threshold.
                        if (Math.Exp(currentScores[indexOfPunctuationChar] / Math.Pow(indexOfPunctuationChar + 1, LengthPenalty)) > _confidenceTreshold)
                        {
                            predictions[i][k] = stringedPreds.ToList().GetRange(0, indexOfPunctuationChar + 1);
                            subtokenScores[i][k] = currentScores.GetRange(0, indexOfPunctuationChar + 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the first match, or the last index when there is none; an empty
        /// list returns -1.
        /// </summary>
        private static int GetIndexOfFirstEndOfLine(List<long> currentPreds, int eodToken)
        {
            for (int i = 0; i < currentPreds.Count; i++)
            {
                if (currentPreds[i] == eodToken)
                {
                    return i;
                }
            }
            return currentPreds.Count - 1;
        }

        /// <summary>
        /// Scans the decoded pieces from the end and uses char.IsPunctuation on each piece's final
        /// character. It returns 0 when no piece qualifies.
        /// </summary>
        private static int GetLastPunctuationCharIndex(string[] inputs)
        {
            for (int i = inputs.Length - 1; i >= 0; i--)
            {
                if (char.IsPunctuation(inputs[i].ToCharArray()[inputs[i].Length - 1]))
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Measures preprocessing time, runs generation and, if debug info is requested, adds the
        /// decoded input tokens and that timing to the response.
        /// </summary>
        private GenerationResponse ExecuteRequest(GenerationRequest request, GenerationConfig config, Stopwatch timer, CancellationToken cancellationToken)
        {
            var tPreprocessingStart = timer.Elapsed.TotalMilliseconds;

            (long[][] tokenIds,
            long[][] positionIds,
            float[][] attentionMasks,
            Tensor<float>[] initialCache,
            long[] beamSelectIdx,
            float[] logProbs,
            bool[] unfinishedSents,
            float[] pastLogProbs) = Preprocess(request, config);
            cancellationToken.ThrowIfCancellationRequested();

            var tPreprocessingEnd = timer.Elapsed.TotalMilliseconds;
            var tPreprocessing = tPreprocessingEnd - tPreprocessingStart;

            var response = BeamAutoregressiveGeneration(
                   timer,
                   tokenIds,
                   positionIds,
                   attentionMasks,
                   initialCache,
                   beamSelectIdx,
                   logProbs,
                   unfinishedSents,
                   pastLogProbs,
                   config,
                   request.EnableDebugInfo,
                   cancellationToken);

            if (request.EnableDebugInfo)
            {
                // The Select is deferred, so every padded token, including pad zeros, is decoded
                // and wrapped in brackets only when InputTokens is enumerated.
                response.DebugInfo.InputTokens = tokenIds.SelectMany(x => x).Select(tokenId => "[" + _tokenizer.Decode((int)tokenId) + "]");
                response.DebugInfo.Preprocessing = tPreprocessing;
            }

            return response;
        }

        /// <summary>
        /// The single fixed PHP context that Warmup sends through the pipeline.
        /// </summary>
        private static readonly GenerationRequest SampleRequest = new GenerationRequest
        {
            Contexts = new()
            {
                "<? declare(strict_"
            },
            ExtendedContexts = null,
            EnableDebugInfo = false
        };

        public GenerationResponse Execute(GenerationRequest input, GenerationConfig config, CancellationToken cancellationToken)
        {
            var timer = Stopwatch.StartNew();
            try
            {
                var response = ExecuteRequest(input, config, timer, cancellationToken);
                // Total covers preprocessing, generation and postprocessing, and it is set whether
                // or not debug info was requested.
                response.DebugInfo.Total = timer.Elapsed.TotalMilliseconds;
                return response;
            }
            catch
            {
                throw;
            }
        }
    }
}
