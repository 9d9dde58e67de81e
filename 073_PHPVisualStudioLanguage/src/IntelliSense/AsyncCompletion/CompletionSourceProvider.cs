using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Core.Imaging;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.VisualStudio.Features;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.IntelliSense.AsyncCompletion
{
    /// <summary>
    /// Provides the PHP completion source of the async completion API, one per text view.
    /// </summary>
    public sealed class CompletionSourceProvider : IAsyncCompletionSourceProvider
    {
        public IAsyncCompletionSource GetOrCreate(ITextView textView)
        {
            return textView.Properties.GetOrCreateSingletonProperty(() => new CompletionSource());
        }
    }

    /// <summary>
    /// PHP code completion over the async completion API: the nodes <see cref="NodeCompletion"/> offers at the trigger point,
    /// as <see cref="PhpCompletionSource"/> lists them in the legacy completion.
    /// </summary>
    internal sealed class CompletionSource : IAsyncCompletionSource
    {
        public CompletionStartData InitializeCompletion(CompletionTrigger trigger, SnapshotPoint triggerLocation, CancellationToken token)
        {
            if (!triggerLocation.Snapshot.IsPhpBuffer())
            {
                return CompletionStartData.DoesNotParticipateInCompletion;
            }

            // typing starts completion on the first letter of a name and after '$', '->', '::' and '\'
            if (trigger.Reason == CompletionTriggerReason.Deletion ||
                (trigger.Reason == CompletionTriggerReason.Insertion &&
                 !((char.IsLetter(trigger.Character) || trigger.Character == '$' || trigger.Character == '_' || trigger.Character == '>' || trigger.Character == ':' || trigger.Character == '\\') &&
                   PhpCompletionSource.CanTriggerCompletion(triggerLocation, trigger.Character))))
            {
                return CompletionStartData.DoesNotParticipateInCompletion;
            }

            var nodeinfo = CodeSenseHelpers.FindNodeAt(triggerLocation, MatchMode.DefaultExtended);
            if (nodeinfo == null || !(nodeinfo.File is GlobalCodeNode))
            {
                return CompletionStartData.DoesNotParticipateInCompletion;
            }

            return new CompletionStartData(CompletionParticipation.ProvidesItems, GetApplicableSpan(triggerLocation, nodeinfo));
        }

        /// <summary>
        /// The name being completed, or an empty span at the trigger point when there is none yet.
        /// </summary>
        static SnapshotSpan GetApplicableSpan(SnapshotPoint triggerLocation, ICodeSenseNodeInfo nodeinfo)
        {
            var nameSpan = nodeinfo.NameSpan;
            if (nameSpan.IsValid && nameSpan.End <= triggerLocation.Snapshot.Length)
            {
                var span = new SnapshotSpan(triggerLocation.Snapshot, nameSpan.ToVsSpan());
                if (!string.IsNullOrWhiteSpace(span.GetText()))
                {
                    return span;
                }
            }

            return new SnapshotSpan(triggerLocation, 0);
        }

        public async Task<CompletionContext> GetCompletionContextAsync(IAsyncCompletionSession session, CompletionTrigger trigger, SnapshotPoint triggerLocation, SnapshotSpan applicableToSpan, CancellationToken token)
        {
            // the tokens and the code sense lookups are used on the UI thread, as by the legacy completion
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);

            // Without a licence the list stays empty.
            if (!PhpLanguage.IsPackageLicensed(KnownPhpFeatures.CodeCompletion, quiet: false))
            {
                return CompletionContext.Empty;
            }

            var nodeinfo = CodeSenseHelpers.FindNodeAt(triggerLocation, MatchMode.DefaultExtended);
            if (nodeinfo == null || !(nodeinfo.File is GlobalCodeNode globalCode))
            {
                return CompletionContext.Empty;
            }

            var options = OptionsService.GetOptions().IntelliSenseOptions;

            // all the nodes available in the context, and the expected ones that are not suggested otherwise
            var completeItems = NodeCompletion.CompleteNodes(globalCode.Project.Analysis.Tables, nodeinfo);
            var notSuggestedNodes = NodeCompletion.CollectExpectedNodes(nodeinfo, out bool wasDollarInserted);
            if (notSuggestedNodes.Count > 0)
                completeItems = wasDollarInserted ? notSuggestedNodes : completeItems.Concat(notSuggestedNodes);

            var completions = new NodeItemList2();
            completions.ResolveDisplayText(
                completeItems,
                nodeinfo,
                options.AutoImportCompletionAction == NamespaceCompletionAction.HideInaccessible,
                PhpCompletionSource.DuplicityHandling(options, nodeinfo),
                true);

            var items = ImmutableArray.CreateBuilder<CompletionItem>(completions.Nodes.Count);
            foreach (var nodeItem in completions.Nodes)
            {
                token.ThrowIfCancellationRequested();

                var moniker = GlyphFactory.ImageMoniker(nodeItem.Node);
                // a node's own replacement text is inserted unless its item says not to complete the text
                var insertText = ((nodeItem.DisplayFlags & NodeItem.Flags.DontCompleteText) == 0 && nodeItem.Node is INodeWithCompletionText withText && withText.Replacement != null)
                    ? withText.Replacement
                    : nodeItem.DisplayText;

                var item = new CompletionItem(nodeItem.DisplayText, this, new ImageElement(new ImageId(moniker.Guid, moniker.Id)), ImmutableArray<CompletionFilter>.Empty, string.Empty, insertText, nodeItem.DisplayText, nodeItem.DisplayText, ImmutableArray<ImageElement>.Empty);
                item.Properties.AddProperty(typeof(INode), nodeItem.Node);
                item.Properties.AddProperty(typeof(CodeSenseContext), nodeinfo.Context);
                items.Add(item);
            }

            return new CompletionContext(items.MoveToImmutable());
        }

        public async Task<object> GetDescriptionAsync(IAsyncCompletionSession session, CompletionItem item, CancellationToken token)
        {
            if (item.Properties.TryGetProperty(typeof(INode), out INode node) &&
                item.Properties.TryGetProperty(typeof(CodeSenseContext), out CodeSenseContext context))
            {
                return await QuickInfoContentHelper.GetQuickInfoContentAsync(node, context.Naming, null, QuickInfoFeatures.AsWpf, 0, context.File.Project);
            }

            return null;
        }
    }
}
