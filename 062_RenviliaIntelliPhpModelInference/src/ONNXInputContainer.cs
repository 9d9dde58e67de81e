using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Renvilia.IntelliPhp.ModelInference
{
    /// <summary>
    /// The named inputs of one model run.
    /// </summary>
    internal class ONNXInputContainer
    {
        public List<NamedOnnxValue> InputContainer { get; } = new();

        /// <summary>
        /// Adds the rows as a [rows, columns] tensor; every row must have the length of the first.
        /// </summary>
        public void AddInput(string name, float[][] rows)
        {
            var columns = rows.Length == 0 ? 0 : rows[0].Length;
            InputContainer.Add(NamedOnnxValue.CreateFromTensor(name, new DenseTensor<float>(
                rows.SelectMany(row => row).ToArray(),
                new[] { rows.Length, columns })));
        }
    }
}
