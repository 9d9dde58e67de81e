using System.Collections.Generic;

namespace Renvilia.IntelliPhp.ModelInference
{
    /// <summary>
    /// The completions of a request: for each context, the decoded tokens of each completion and their scores.
    /// </summary>
    public class GenerationResponse
    {
        public GenerationResponse(int contextLength)
        {
            ContextLength = contextLength;
        }

        /// <summary>
        /// The number of context tokens of the longest row.
        /// </summary>
        public int ContextLength { get; set; }

        /// <summary>
        /// Per context, per completion, the decoded text of each generated token.
        /// </summary>
        public List<List<string[]>> Generations { get; set; } = new();

        /// <summary>
        /// Per context, per completion, the cumulative log probability after each generated token.
        /// </summary>
        public List<List<float[]>> LogProbs { get; set; } = new();

        public GenerationDebugInfo DebugInfo { get; set; } = new();
    }

    /// <summary>
    /// Timings of a generation in milliseconds, and the input tokens, filled when debug info is requested.
    /// </summary>
    public class GenerationDebugInfo
    {
        public IEnumerable<string>? InputTokens { get; set; }

        public double Preprocessing { get; set; }

        public double UpdateOnnxInputs { get; set; }

        public double Onnx { get; set; }

        public double Postprocessing { get; set; }

        public double Total { get; set; }
    }
}
