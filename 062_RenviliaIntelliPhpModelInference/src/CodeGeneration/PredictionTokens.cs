/*
 * Holds one model prediction as a list of tokens with two fixed scores; tokens are added one by
 * one after construction.
 */
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.IntelliPhp.CodeGeneration
{
    internal sealed class PredictionTokens : List<PredictionToken>, IPredictionTokens
    {
        public PredictionTokens(double confidence, double sequenceConfidence)
        {
            Confidence = confidence;
            SequenceConfidence = sequenceConfidence;
        }

        public double Confidence { get; }

        public double SequenceConfidence { get; }

        /// <summary>
        /// Joins the token texts with no separator, so an empty prediction gives an empty string.
        /// </summary>
        public string GetText() => string.Concat(this.Select(t => t.Text));
    }
}
