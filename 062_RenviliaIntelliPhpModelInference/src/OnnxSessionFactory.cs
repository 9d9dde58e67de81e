using Microsoft.ML.OnnxRuntime;

namespace Renvilia.IntelliPhp.ModelInference
{
    /// <summary>
    /// Where the model runs.
    /// </summary>
    internal enum ProcessorType
    {
        CPU,
    }

    internal static class OnnxSessionFactory
    {
        /// <summary>
        /// Loads the ONNX model; a missing or invalid file throws <see cref="OnnxRuntimeException"/>.
        /// </summary>
        public static InferenceSession BuildInferenceSession(string modelPath, ProcessorType processorType)
        {
            using var options = new SessionOptions();
            if (processorType == ProcessorType.CPU)
            {
                options.AppendExecutionProvider_CPU();
            }
            return new InferenceSession(modelPath, options);
        }
    }
}
