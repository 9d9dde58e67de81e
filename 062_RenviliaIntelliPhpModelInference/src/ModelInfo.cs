using System.IO;

namespace Renvilia.IntelliPhp.ModelInference
{
    /// <summary>
    /// The files of an extracted model folder.
    /// </summary>
    internal class ModelInfo
    {
        /// <summary>
        /// The ONNX model.
        /// </summary>
        public string Model { get; private set; } = string.Empty;

        /// <summary>
        /// The JSON metadata, read into <see cref="ModelMetaData"/>.
        /// </summary>
        public string Metadata { get; private set; } = string.Empty;

        /// <summary>
        /// The tokenizer's BPE merges.
        /// </summary>
        public string Tokenizer { get; private set; } = string.Empty;

        /// <summary>
        /// The tokenizer's vocabulary, a JSON map from token to id.
        /// </summary>
        public string Vocabulary { get; private set; } = string.Empty;

        /// <summary>
        /// The model's top literals, handed to the client as is.
        /// </summary>
        public string Literals { get; private set; } = string.Empty;

        /// <summary>
        /// Names the files in <paramref name="modelPath"/>; whether they exist shows when they are read.
        /// </summary>
        public static ModelInfo Create(string modelPath)
        {
            return new ModelInfo
            {
                Model = Path.Combine(modelPath, "model.onnx"),
                Metadata = Path.Combine(modelPath, "metadata.json"),
                Tokenizer = Path.Combine(modelPath, "merges.txt"),
                Vocabulary = Path.Combine(modelPath, "vocab.json"),
                Literals = Path.Combine(modelPath, "literals.txt"),
            };
        }
    }
}
