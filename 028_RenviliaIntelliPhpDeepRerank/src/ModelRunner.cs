using System;
using Renvilia.PHP.CodeSense.Completion;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
#if NETCOREAPP3_0_OR_GREATER
using System.Runtime.Loader;
#endif
using System.Reflection;

namespace Renvilia.IntelliPhp.DeepRerank;

public class ModelRunner : IDisposable
{
    private readonly ContextProvider _contextProvider;
    private readonly ModelLoader _modelLoader;

    public ModelRunner(ContextProvider contextProvider, ModelLoader modelLoader)
    {
        _contextProvider = contextProvider;
        _modelLoader = modelLoader;

        // The handler must be removed in Dispose, or the default load context keeps this runner
        // alive. The event exists from .NET Core 3.0 on; on other frameworks the default resolution applies.
#if NETCOREAPP3_0_OR_GREATER
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += ResolvingUnmanagedDll;
#endif
    }

    private nint ResolvingUnmanagedDll(Assembly callingAssembly, string name)
    {
        // Returning zero defers to the runtime's default native library resolution.
        return IntPtr.Zero;
    }

    public IReadOnlyList<DeepRerankResult.Item> Predict(ICodeSenseNodeInfo info, IReadOnlyList<NodeItem> items)
    {
        var onnx = _modelLoader.GetOrCreateModel();

        if (onnx is not null)
        {
            // BuildToken supplies each item's display text as its token for the model.
            var rerank = onnx.Predict(
                _contextProvider.BuildContext(info),
                items,
                new MemberToToken<NodeItem>(_contextProvider.BuildToken));

            if (rerank.TopCandidates is { } topCandidates)
            {
                return topCandidates;
            }
        }

        // No model, or a model with no top candidates, yields an empty list rather than null.
        return Array.Empty<DeepRerankResult.Item>();
    }

    public void Dispose()
    {
#if NETCOREAPP3_0_OR_GREATER
        AssemblyLoadContext.Default.ResolvingUnmanagedDll -= ResolvingUnmanagedDll;
#endif
    }
}
