/*
 * Exports one MEF component that both describes the IntelliPHP language server process and answers
 * AI compose requests. Resolve describes a machine-level server whose native executable and model
 * folder are located relative to this assembly. The constructor sets up a lazily created
 * PhpModelInference that, on first use, gets the language client manager, loads model info through
 * CodeGeneratorService and attaches the shared output-pane logger. TryComposeAsync checks the AI
 * flag, awaits that lazy model, records feature usage and hands the request to PredictAsync only
 * when the feature is licensed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.IntelliPhp.ModelInference.Utils;
using Renvilia.PHP.Nodes.LanguageServer;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Licensing;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using PHP.VisualStudio.Language.Editor.ComposeLens;

namespace Renvilia.VisualStudio.IntelliPhp
{
    /// <summary>
    /// Provides <c>intelliphp</c> language server.
    /// </summary>
    [Export(typeof(IComposeContentProvider))]
    [Export(typeof(Renvilia.PHP.Nodes.Providers.ILanguageServerResolver))]
    internal class AIContentProvider : IComposeContentProvider, Renvilia.PHP.Nodes.Providers.ILanguageServerResolver
    {
        /// <summary>
        /// Resolve client executable and arguments.
        /// </summary>
        IEnumerable<ILanguageServerDefinition> Renvilia.PHP.Nodes.Providers.ILanguageServerResolver.Resolve(IProject projectOrNull)
        {
            // For a non-null project the iterator yields nothing, so project-level resolution
            // returns an empty sequence.
            if (projectOrNull == null)  // machine level
            {
                // SupportedRequests names the three LSRequest methods this server is expected to
                // answer; CodeGeneratorService sends predict and getModelInfo to it.
                yield return new LanguageServerDefinition()
                {
                    ExecutablePath = GetLanguageServerPath(),
                    ExecutableArgs = $"--modelPath \"{ResolveModelPath()}\"",
                    Name = "IntelliPHP",
                    SupportedRequests = new[]
                    {
                        LSRequest.composeCompletion,
                        LSRequest.predict,
                        LSRequest.getModelInfo
                    }
                };
            }
        }

        /// <summary>
        /// The language server model.
        /// </summary>
        static string ModelName => "intelliphp_v3";

        readonly AsyncLazy<PhpModelInference> _model;

        /// <summary>
        /// The "..\models" segment is joined after the assembly's own file path, so ".." steps from
        /// the file name to its folder; unlike GetLanguageServerPath, the result is not passed
        /// through GetFullPath.
        /// </summary>
        static string ResolveModelPath()
            => Path.Combine(Uri.UnescapeDataString(new UriBuilder(typeof(AIContentProvider).Assembly.CodeBase).Path), @"..\models", ModelName);

        /// <summary>
        /// X64 maps to win-x64 and Arm64 to win-arm64; any other architecture, such as x86, also
        /// falls back to win-x64. GetFullPath collapses the ".." that follows the assembly file
        /// name.
        /// </summary>
        static string GetLanguageServerPath()
            => Path.GetFullPath(Path.Combine(
                Uri.UnescapeDataString(new UriBuilder(typeof(AIContentProvider).Assembly.CodeBase).Path),
                @"..\runtimes",
                RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "win-x64" :
                    RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" :
                    "win-x64",
                @"native\intelliphp.ls.exe"));

        /// <summary>
        /// Creates new single instance.
        /// </summary>
        public AIContentProvider()
        {
            // The factory runs once. Returning null on failure is a completed result, so AsyncLazy
            // caches it and later compose requests get null without retrying.
            _model = new AsyncLazy<PhpModelInference>(async () =>
            {
                try
                {
                    var client = await Services.GetServiceAsync<Renvilia.VisualStudio.Shell.LanguageClient.ILanguageClientManager>();
                    CodeGeneratorService codeGenerator = new CodeGeneratorService(client);
                    // Model info is requested here so that the first prediction already has the
                    // normalizer and literals path; if the server call throws, the catch below
                    // turns it into a null model.
                    await codeGenerator.InitializeAsync();
                    return new PhpModelInference(
                        codeGenerator: codeGenerator,
                        logger: OutputPaneLogger.GetOrCreate());
                }
                catch (Exception ex)
                {
                    TrackHelpers.TrackException(ex);
                    return null;
                }
            }, null);
        }

        public async Task<bool> TryComposeAsync(IComposeContext context, List<ComposeItem> result, CancellationToken cancellation)
        {
            if (!context.Flags.EnableAI())
            {
                return false;
            }

            // The first call waits for server setup; later calls get the cached instance or the
            // cached null.
            var model = await _model.GetValueAsync();
            if (model != null)
            {
                // Usage is tracked before the license check, so unlicensed attempts are counted as
                // well.
                TrackHelpers.TrackFeature(KnownPhpFeatures.IntelliPHP);
                if (LicenseHelper.IsFeatureAvailable(KnownPhpFeatures.IntelliPHP))
                {
                    return await model.PredictAsync(context, result, cancellation);
                }
            }

            return false;
        }
    }
}
