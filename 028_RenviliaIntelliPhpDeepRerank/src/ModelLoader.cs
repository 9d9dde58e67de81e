/*
 * Lazily loads the DeepRerank model from a models/deeprerank folder under the given base path, or
 * under the application base directory when none is given. Every caller then receives the same
 * instance. The first failure is stored, and from then on each call returns null without retrying.
 * Dispose detaches the model atomically and disposes it.
 */
using System;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Parser;
using System.IO;
using System.Threading;

namespace Renvilia.IntelliPhp.DeepRerank;

public class ModelLoader : IDisposable
{
    private readonly string? _basepath;
    private DeepRerankModel? _deepRerank;
    /// <summary>
    /// Holds the first load failure; once it is set, GetOrCreateModel stops trying.
    /// </summary>
    private Exception? _errored;

    public ModelLoader(string? basepath = default)
    {
        _basepath = basepath;
    }

    private string ResolveModelPath()
    {
        var basepath = _basepath ?? AppContext.BaseDirectory;
        var modelpath = Path.Combine(
            basepath,
            "models", "deeprerank");

        // A missing folder throws here, and GetOrCreateModel catches and records the exception.
        if (string.IsNullOrEmpty(modelpath) || !Directory.Exists(modelpath))
        {
            throw new DirectoryNotFoundException(
                $"DeepRerank models directory does not exist: '{modelpath}'.");
        }

        return modelpath;
    }

    public DeepRerankModel? GetOrCreateModel()
    {
        var modelpath = string.Empty;
        // Several threads may pass this check together and each build a model; the CompareExchange
        // below keeps the one assigned first and disposes the rest.
        if (_deepRerank == null && _errored == null)
        {
            try
            {
                modelpath = ResolveModelPath();
                var deepRerank = new DeepRerankModel(modelpath, null);

                // ensure the model is not assigned to _deepRerank (another thread may already assigned the model)
                if (Interlocked.CompareExchange(ref _deepRerank, deepRerank, null) is not null)
                {
                    // release resources if another thread already assigned the model instance to _deepRerank:
                    deepRerank.Dispose();
                }
            }
            catch (Exception x)
            {
                _errored = x;
            }
        }

        // Null when loading failed.
        return _deepRerank;
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _deepRerank, null)?.Dispose();
    }
}
