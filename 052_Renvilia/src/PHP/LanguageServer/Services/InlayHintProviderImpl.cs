/*
 * Turns inlay hint results for a span of a PHP file into LSP inlay hints. The constructor wires
 * one InlayHintsResolver to shallow routine analysis through the project's analysis container, to
 * the project's symbol tables and to the well-known library tables. GetInlayHints reads the
 * enabled features from host options, runs the resolver, maps each hint position through the text
 * projection and keeps only hints inside the visible range, optionally attaching an insert edit.
 */
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.CodeSense.InlayHints;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.LanguageServer.Utils;
using LspProtocol = Renvilia.LanguageServer.Protocol;
using System.Threading;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.LanguageServer.Services
{
    internal class InlayHintProviderImpl : IInlayHintsProvider
    {
        readonly IWorkspaceHost _host;
        readonly InlayHintsResolver _resolver;

        public InlayHintProviderImpl(IWorkspaceHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _resolver = new InlayHintsResolver(
                (project, routine) =>
                {
                    // Without a project there is nothing to analyse, so the resolver receives null
                    // for this routine.
                    if (project == null) return null;
                    // Shallow analysis is requested; the context is passed by ref because
                    // EnsureRoutineAnalysed takes it that way.
                    Nodes.TypeRef.AnalysisContext analysisContext = new Nodes.TypeRef.AnalysisContext { Flags = Nodes.TypeRef.AnalysisContext.ContextFlags.ShallowAnalysis };
                    return ((IProjectContainer)project).Analysis.EnsureRoutineAnalysed(routine, ref analysisContext);
                },
                project => project.Tables,
                project => WellKnownLibraryTables.Instance);
        }

        /// <summary>
        /// No insert edit is offered for any feature value containing LocalsProps, Spread or
        /// ReturnTypes; argument names are insertable only unless the project's PHP 8.0 check
        /// returns false.
        /// </summary>
        static bool AllowInsert(InlayHintsFeatures feature, IFileInfo file)
            => (feature & (InlayHintsFeatures.LocalsProps | InlayHintsFeatures.Spread | InlayHintsFeatures.ReturnTypes)) == 0 &&
               (feature != InlayHintsFeatures.ArgumentNames || file.Project.IsPhp80OrGreater() != false);

        public LspProtocol.InlayHint[] GetInlayHints(IFileInfo file, Span span, ITextProjection projection, LspProtocol.Range visibleSpan, CancellationToken cancellationToken)
        {
            InlayHintsFeatures features = _host.Options.InlayHintsFeatures;

            // Files under the PHP manual URI lose local type hints; every other feature flag is
            // left as the options set it.
            if (PathUtils2.IsManualUri(file.FileName))
            {
                // phpmanual does not support hover in general
                features &= ~InlayHintsFeatures.LocalsTypes;
            }

            // The list is pooled and returned on dispose, so hints are copied to a new array
            // before leaving the method.
            using var hintsList = ListPool<LspProtocol.InlayHint>.Scoped(out var hints);

            foreach (var result in _resolver.Resolve(file, span, features, cancellationToken))
            {
                var position = projection.MapToSourceDocumentPosition(result.Position);
                // The position is mapped first, so the visibility check compares it in the same
                // source document coordinates as visibleSpan.
                if (visibleSpan.Contains(position))
                {
                    // The edit inserts the label text itself at the hint position, with a
                    // zero-length range.
                    bool canWithEdit = _host.Options.InlayHintWithEdits && AllowInsert(result.Feature, file);
                    hints.Add(new LspProtocol.InlayHint
                    {
                        kind = GetKind(result.Feature),
                        label = result.Label,
                        position = position,
                        tooltip = result.Tooltip ?? string.Empty,
                        textEdits = canWithEdit ? [new(range: new(position, 0), newText: result.Label)] : null
                    });
                }
            }

            // An empty result returns the shared empty array rather than allocating.
            return hints.Count != 0 ? hints.ToArray() : EmptyArray<LspProtocol.InlayHint>.Instance;
        }

        /// <summary>
        /// Only exact single-flag values match; ReturnTypes and combined flags fall through to the
        /// default kind.
        /// </summary>
        static LspProtocol.InlayHintKind GetKind(InlayHintsFeatures kind) => kind switch
        {
            InlayHintsFeatures.LocalsTypes => LspProtocol.InlayHintKind.Type,
            InlayHintsFeatures.LocalsProps => LspProtocol.InlayHintKind.Type,
            InlayHintsFeatures.ArgumentNames => LspProtocol.InlayHintKind.Parameter,
            InlayHintsFeatures.ByRef => LspProtocol.InlayHintKind.Parameter,
            InlayHintsFeatures.Spread => LspProtocol.InlayHintKind.Parameter,
            _ => default
        };
    }
}
