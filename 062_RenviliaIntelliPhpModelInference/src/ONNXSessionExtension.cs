using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;

namespace Renvilia.IntelliPhp.ModelInference
{
    internal static class ONNXSessionExtension
    {
        /// <summary>
        /// Runs the model on the container's inputs and returns every output, in the model's output order.
        /// </summary>
        public static IDisposableReadOnlyCollection<DisposableNamedOnnxValue> Run(this InferenceSession session, ONNXInputContainer inputs)
        {
            return session.Run(inputs.InputContainer);
        }
    }
}
