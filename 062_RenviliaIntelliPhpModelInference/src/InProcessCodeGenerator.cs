/*
 * Exposes Generator through ICodeGenerator inside the calling process. One Generator is created
 * per instance, and both execute methods delegate to it; the async one runs the synchronous call
 * on a thread-pool task.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.IntelliPhp.ModelInference
{
    internal class InProcessCodeGenerator : ICodeGenerator
    {
        private readonly Generator _generator;

        /// <summary>
        /// Generator.Create unpacks, loads and warms up the model, so constructing this can be
        /// slow.
        /// </summary>
        public InProcessCodeGenerator(string modelPath)
        {
            _generator = Generator.Create(modelPath);
        }

        public string TopLiteralsPath => _generator.TopLiteralsPath;
        public int Normalizer => _generator.Normalizer;

        public GenerationResponse Execute(GenerationRequest input, GenerationConfig config, CancellationToken cancellationToken)
        {
            return _generator.Execute(input, config, cancellationToken);
        }

        public Task<GenerationResponse> ExecuteAsync(GenerationRequest input, GenerationConfig config, CancellationToken cancellationToken)
        {
            return Task.Run(() => Execute(input, config, cancellationToken));
        }
    }
}
