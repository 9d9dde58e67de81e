using System.Collections.Generic;

namespace Renvilia.IntelliPhp.DeepRerank;

/// <summary>
/// The outcome of re-ranking a list of candidates.
/// </summary>
public readonly struct DeepRerankResult
{
    /// <summary>
    /// The best candidates, best first; <c>null</c> when there were no candidates to rank.
    /// </summary>
    public IReadOnlyList<Item>? TopCandidates { get; }

    public DeepRerankResult(IReadOnlyList<Item> topCandidates)
    {
        TopCandidates = topCandidates;
    }

    /// <summary>
    /// A ranked candidate.
    /// </summary>
    public readonly struct Item
    {
        /// <summary>
        /// Index of the candidate in the list that was ranked.
        /// </summary>
        public int Index { get; }

        /// <summary>
        /// The model's score of the candidate; higher ranks first.
        /// </summary>
        public float Score { get; }

        public Item(int index, float score)
        {
            Index = index;
            Score = score;
        }
    }
}
