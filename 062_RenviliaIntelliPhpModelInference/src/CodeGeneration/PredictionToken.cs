namespace Renvilia.IntelliPhp.CodeGeneration
{
    /// <summary>
    /// A generated token.
    /// </summary>
    public readonly struct PredictionToken
    {
        public PredictionToken(string text, bool unknownLiteral)
        {
            Text = text;
            UnknownLiteral = unknownLiteral;
        }

        public string Text { get; }

        /// <summary>
        /// The token is a string literal that is not among the model's top literals, so its text
        /// is not to be trusted.
        /// </summary>
        public bool UnknownLiteral { get; }
    }
}
