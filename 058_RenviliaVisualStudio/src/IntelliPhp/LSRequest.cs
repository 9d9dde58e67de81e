namespace Renvilia.VisualStudio.IntelliPhp
{
    /// <summary>
    /// List of special methods of ILanguageServerResolver.
    /// </summary>
    public struct LSRequest
    {
        /// <summary>
        /// Asks for code completion (compose completion) based on model inference and IntelliPHP code generator.
        /// </summary>
        public const string composeCompletion = "renvilia/composeCompletion";

        /// <summary>
        /// Asks for code completion (compose completion)
        /// </summary>
        public const string predict = "renvilia/predict";

        /// <summary>
        /// Returns the model's normalizer and the path to its literals.
        /// </summary>
        public const string getModelInfo = "renvilia/getModelInfo";
    }
}
