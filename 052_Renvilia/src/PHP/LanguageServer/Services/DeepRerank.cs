/*
 * Wraps a model-based reranker for completion items. The constructor builds a context provider and
 * a model loader and passes both to a runner. Predict and IsSupportedContext delegate to the
 * runner and to the provider, and Dispose releases the runner and then the loader.
 */
using Renvilia.IntelliPhp.DeepRerank;
using Renvilia.LanguageServer;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Parser;
using System.Collections.Generic;

namespace Renvilia.PHP.LanguageServer.Services
{
    public sealed class DeepRerank : System.IDisposable
    {
        readonly ModelLoader _modelLoader;
        readonly ContextProvider _contextProvider;
        readonly ModelRunner _runner;

        readonly IMessageWriterProvider _host;

        public DeepRerank(IMessageWriterProvider host = null)
        {
            _host = host;
            _contextProvider = new ContextProvider();
            _modelLoader = new ModelLoader(null);
            _runner = new ModelRunner(_contextProvider, _modelLoader);
        }

        public IReadOnlyList<DeepRerankResult.Item> Predict(
            ICodeSenseNodeInfo nodeInfo,
            IReadOnlyList<NodeItem> nodeItems)
        {
            return _runner.Predict(nodeInfo, nodeItems);
        }

        /// <summary>
        /// This uses the same context provider the runner was built with, so it applies the same
        /// context rules that Predict relies on.
        /// </summary>
        public bool IsSupportedContext(ICodeSenseNodeInfo nodeInfo)
        {
            return _contextProvider.IsSupportedContext(nodeInfo);
        }

        public void Dispose()
        {
            // The runner is disposed before the model loader it was constructed with.
            _runner.Dispose();
            _modelLoader.Dispose();
        }
    }
}
