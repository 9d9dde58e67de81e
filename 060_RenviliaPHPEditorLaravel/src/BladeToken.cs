namespace Renvilia.PHP.Editor.Laravel
{
    /// <summary>
    /// Start and Length cover only the inner text, without the delimiters. Prefix and Suffix wrap
    /// that text so it reads as script code, e.g. "echo(" + " $a " + ")".
    /// </summary>
    public struct BladeToken
    {
        /// <summary>
        /// The token classification.
        /// </summary>
        public BladeType Classification;

        /// <summary>
        /// The index the token starts at.
        /// </summary>
        public int Start;

        /// <summary>
        /// The number of characters in the token.
        /// </summary>
        public int Length;

        /// <summary>
        /// The PHP prefix.
        /// </summary>
        public string Prefix;

        /// <summary>
        /// The PHP suffix.
        /// </summary>
        public string Suffix;

        public BladeToken(BladeType classification, int start, int length, string prefix, string suffix)
        {
            Classification = classification;
            Start = start;
            Length = length;
            Prefix = prefix;
            Suffix = suffix;
        }

        /// <summary>
        /// Check if token contains specified position.
        /// </summary>
        public bool Contains(int position)
        {
            // The end is inclusive: with Start 2 and Length 4, position 6 (just past the last
            // character) still counts, so a caret at the closing delimiter is inside.
            return position >= Start && position <= (Start + Length);
        }
    }
}
