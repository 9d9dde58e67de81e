using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.IntelliPhp.ModelInference
{
    /// <summary>
    /// Generates code completions from the model, in process or through the language server.
    /// </summary>
    public interface ICodeGenerator
    {
        /// <summary>
        /// Path to the model's file of top literals.
        /// </summary>
        string? TopLiteralsPath { get; }

        /// <summary>
        /// The model's token normalizer kind.
        /// </summary>
        int Normalizer { get; }

        GenerationResponse Execute(GenerationRequest input, GenerationConfig config, CancellationToken cancellationToken);

        Task<GenerationResponse> ExecuteAsync(GenerationRequest input, GenerationConfig config, CancellationToken cancellationToken);
    }
}
