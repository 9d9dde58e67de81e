namespace Renvilia.IntelliPhp.ModelInference
{
    /// <summary>
    /// The model's shape and settings, read from its metadata file.
    /// </summary>
    internal class ModelMetaData
    {
        /// <summary>
        /// The number of transformer layers, each with a past_{layer} input and output.
        /// </summary>
        public int Layers { get; set; }

        public int AttentionHeads { get; set; }

        public int EmbeddingSize { get; set; }

        /// <summary>
        /// Completions whose length-normalized probability is not above this are dropped.
        /// </summary>
        public double ConfidenceThreshold { get; set; }

        /// <summary>
        /// The token normalizer kind the model was trained with.
        /// </summary>
        public int Normalizer { get; set; }

        /// <summary>
        /// The most tokens the model takes, context and generated together.
        /// </summary>
        public int MaxInputs { get; set; }

        /// <summary>
        /// The end-of-sequence token, or null to look it up in the vocabulary.
        /// </summary>
        public int? Eos { get; set; }
    }
}
