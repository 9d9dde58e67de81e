using System.Collections.Generic;

namespace Renvilia.IntelliPhp.CodeGeneration
{
    /// <summary>
    /// One prediction of the model: its tokens in order, and how sure the model is of them.
    /// </summary>
    public interface IPredictionTokens : IReadOnlyList<PredictionToken>
    {
        /// <summary>
        /// The probability per token: the sequence's log probability divided by its length (with
        /// the generator's length penalty), then exponentiated.
        /// </summary>
        double Confidence { get; }

        /// <summary>
        /// The probability of the whole sequence.
        /// </summary>
        double SequenceConfidence { get; }

        /// <summary>
        /// The tokens' text joined.
        /// </summary>
        string GetText();
    }
}
