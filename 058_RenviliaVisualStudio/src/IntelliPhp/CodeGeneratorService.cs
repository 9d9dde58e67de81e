/*
 * Adapts ICodeGenerator to the language server, sending both model-info and prediction requests
 * through ILanguageClientManager.InvokeAsync with LSRequest method names. InitializeAsync must
 * finish before Normalizer and TopLiteralsPath carry server values; until then they return -1 and
 * null. Only the asynchronous generation path is supported.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.IntelliPhp.ModelInference;
using Renvilia.VisualStudio.Shell.LanguageClient;

#nullable enable

namespace Renvilia.VisualStudio.IntelliPhp
{
    /// <summary>
    /// Parameters of LSRequest.Predict.
    /// </summary>
    class PredictParams
    {
        public GenerationRequest Request { get; set; }

        public GenerationConfig Config { get; set; }
    }

    /// <summary>
    /// Response of LSRequest.GetModelInfo.
    /// </summary>
    class ModelInfo
    {
        public string Literals { get; set; }

        public int Normalizer { get; set; }
    }

    /// <summary>
    /// Runs code generation (invokes the language server at background).
    /// </summary>
    class CodeGeneratorService : ICodeGenerator
    {
        private readonly ILanguageClientManager client;

        public CodeGeneratorService(ILanguageClientManager client)
        {
            this.client = client;
        }

        /// <summary>
        /// The guard means repeated calls send nothing once info is stored; there is no lock, so
        /// callers that arrive before the first reply is stored may each send a request.
        /// </summary>
        public async Task InitializeAsync()
        {
            // when initialized, exit
            if (modelInfo != null)
            {
                return;
            }

            // getModelInfo takes no arguments, so an empty array is sent and no cancellation is
            // possible.
            modelInfo = await client.InvokeAsync<object, ModelInfo>(LSRequest.getModelInfo, Array.Empty<object>(), default(CancellationToken));
        }

        ModelInfo? modelInfo;

        /// <summary>
        /// -1 stands for "not loaded yet" when InitializeAsync has not stored a reply.
        /// </summary>
        public int Normalizer => modelInfo?.Normalizer ?? -1;

        public string? TopLiteralsPath => modelInfo?.Literals;

        /// <summary>
        /// Generation only works through ExecuteAsync; callers of this synchronous member always
        /// get NotSupportedException.
        /// </summary>
        public GenerationResponse Execute(GenerationRequest input, GenerationConfig config, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<GenerationResponse> ExecuteAsync(GenerationRequest input, GenerationConfig config, CancellationToken cancellation)
        {
            var args = new PredictParams()
            {
                Request = input,
                Config = config,
            };
            // The request and config travel together in one PredictParams object, and the caller's
            // cancellation token is passed through.
            return client.InvokeAsync<PredictParams, GenerationResponse>(
                LSRequest.predict,
                args, cancellation);
        }
    }
}
