using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Web.HTML;
using Microsoft.VisualStudio.Web.HTML.Projection;
using Microsoft.VisualStudio.Text;
using VS = Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Editor;

namespace PHP.VisualStudio.Language.HtmlEditor
{
    /// <summary>
    /// Sits on top of a projection buffer and holds onto the php-specific stuff. It registers the contained
    /// php language and maps the php language blocks of the document into the php projection buffer.
    /// </summary>
    internal sealed class PhpLanguageBlockManager
    {
        private readonly PhpContainedServerLanguage containedServerLanguage;
        private readonly IHtmProjectionBufferManager htmProjectionBufferManager;
        private readonly ITextBuffer diskBuffer;
        private readonly IOutliningManager outliningManager;

        // Whether the PHP projection buffer contains actual blocks that have been normalized
        private bool _containsPhpBlocks = false;
        /// <summary>
        /// Starts at int.MaxValue so the first UpdateSafe call never matches a real snapshot
        /// version and always runs Update.
        /// </summary>
        private int _lastUpdateVersionNumber = int.MaxValue;

        /// <summary>
        /// Creates at most one manager per disk buffer, because it is stored in the buffer's
        /// property bag. A second call for the same buffer does nothing, and nothing is created
        /// when the HTML service manager is missing.
        /// </summary>
        public static void Create(ITextView view, ITextBuffer diskBuffer)
        {
            var manager = GetManager(diskBuffer);
            if (manager == null)
            {
                IHtmServiceManager serviceManager = HtmUtils.GetServiceManager(view.TextBuffer);

                if (serviceManager != null)
                {
                    manager = new PhpLanguageBlockManager(view, diskBuffer, serviceManager);
                    // The manager is stored before the filter is installed, so GetManager already
                    // finds it for any Update that runs while services are being registered.
                    SetManager(diskBuffer, manager);
                    manager.InstallViewFilter(view);
                }
            }
        }

        /// <summary>
        /// Ctor for initial creation and attachment to the view/view filter set.
        /// </summary>
        private PhpLanguageBlockManager(ITextView textView, ITextBuffer diskBuffer, IHtmServiceManager serviceManager)
        {
            if (textView == null)
            {
                throw new ArgumentNullException("textView");
            }
            if (diskBuffer == null)
            {
                throw new ArgumentNullException("diskBuffer");
            }
            // Q&D to make sure we're not messing with the wrong thing
            ThrowIfAlreadyHasServerLanguage(serviceManager);

            // The buffer must support HTML projection.  Otherwise, attempting
            // to implement support for PHP is just going to be an exercise in 
            // futility.
            IHtmProjectionBufferManager projectionBufferManager = HtmUtils.TryFindService<IHtmProjectionBufferManager>(serviceManager, typeof(IHtmProjectionBufferManager).GUID);
            if (projectionBufferManager == null)
            {
                throw new InvalidOperationException("file does not support HTML projection");
            }

            this.diskBuffer = diskBuffer;
            this.htmProjectionBufferManager = projectionBufferManager;
            this.outliningManager = EditorParts.OutliningManagerService.GetOutliningManager(textView);

            // Get the text buffer coordinator.
            IVsTextBufferCoordinator coordinator = PhpProjectionBuffer.GetTextBufferCoordinator();

            // Add services needed to support PHP.
            serviceManager.AddService(ref SID_SProjectionBufferServerLanguage, PhpProjectionBuffer);
            serviceManager.AddService(ref SID_SBufferCoordinatorServerLanguage, coordinator);

            // initialize container language for projection buffer
            var ivsCodeWindow = Utils.GetIVsCodeWindow(Utils.ToIVsWindowFrame(Utils.ToVsTextView(textView)));

            // Built after both services have been added to the service manager, so the contained
            // language sees the PHP projection buffer and its coordinator already registered.
            containedServerLanguage = new PhpContainedServerLanguage(ivsCodeWindow, coordinator);
        }


        /// <summary>
        /// Registers the contained php language with the HTML service manager.
        /// </summary>
        private void InstallViewFilter(ITextView view)
        {
            AddHtmService(typeof(IVsContainedLanguage).GUID, containedServerLanguage);
        }


        /// <summary>
        /// Force php language block to update with the current text view snapshot.
        /// </summary>
        internal static void Update(ITextView view)
        {
            Update(view.TextDataModel.DocumentBuffer);
        }

        /// <summary>
        /// Force the language block to update using the new text buffer.
        /// </summary>
        /// <param name="diskBuffer"></param>
        internal static void Update(ITextBuffer diskBuffer)
        {
            PhpLanguageBlockManager manager = GetManager(diskBuffer);
            if (manager != null)
            {
                manager.UpdateSafe();
            }
        }

        private static PhpLanguageBlockManager GetManager(ITextBuffer diskBuffer)
        {
            PhpLanguageBlockManager manager;
            diskBuffer.Properties.TryGetProperty(typeof(PhpLanguageBlockManager), out manager);
            return manager;
        }

        private static void SetManager(ITextBuffer diskBuffer, PhpLanguageBlockManager manager)
        {
            diskBuffer.Properties.AddProperty(typeof(PhpLanguageBlockManager), manager);
        }
        
        private void AddHtmService(Guid guidService, object service)
        {
            IHtmServiceManager serviceManager = HtmUtils.GetServiceManager(diskBuffer);
            if (serviceManager != null)
            {
                serviceManager.AddService(ref guidService, service);
            }
            else
            {
                throw new InvalidOperationException("IHtmlServiceManager couldn't be resolved.");
            }
        }

        private static Guid SID_SProjectionBufferServerLanguage = new Guid("fef02b8d-68f5-49a9-9640-c42209dbd26b");
        private static Guid SID_SBufferCoordinatorServerLanguage = new Guid("6D2D8044-DED8-4217-B400-265F46E00241");

        private IHtmProjectionBuffer PhpProjectionBuffer
        {
            get { return htmProjectionBufferManager.GetProjectionBuffer("php", "php"); }
        }

        private IStrippedBuffer StrippedBuffer
        {
            get { return HtmUtils.TryFindService<IStrippedBuffer>(diskBuffer); }
        }

        private void ThrowIfAlreadyHasServerLanguage(IHtmServiceManager serviceManager)
        {
            // The same GUID is passed both as the service id and as the interface id. A non-null
            // result means another component has already registered a projection-buffer server
            // language for this document.
            if (serviceManager != null && serviceManager.TryFindService(ref SID_SProjectionBufferServerLanguage, ref SID_SProjectionBufferServerLanguage) != null)
            {
                throw new InvalidOperationException("ProjectionBufferServerLanguage already exists.");
            }
        }

        /// <summary>
        /// Runs Update at most once per disk-buffer version, so repeated calls on an unchanged
        /// snapshot return false cheaply. The version is recorded before Update runs, so a version
        /// that Update rejected (an unclosed block) is not retried until the text changes.
        /// </summary>
        private bool UpdateSafe()
        {
            int versionNumber = diskBuffer.CurrentSnapshot.Version.VersionNumber;
            if (_lastUpdateVersionNumber != versionNumber)
            {
                _lastUpdateVersionNumber = versionNumber;
                if (Update())
                {
                    // request full parsing
                    var htmDocument = HtmUtils.TryFindService<Microsoft.VisualStudio.Web.Interop.IHtmDocument>(diskBuffer);
                    if (htmDocument != null)
                        htmDocument.ParseOnNextIdle(true);
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Parses the PHP source snapshot to get the PHP blocks.
        /// </summary>
        private static List<Span> ParsePhpBlocks(ITextSnapshot snapshot, out bool lastBlockIsOpened)
        {
            // Lexes the whole snapshot, and each returned span runs from an opening tag to the end
            // of its closing tag with trailing whitespace trimmed. Returns null when a closing tag
            // does not match its opening form, which makes Update leave the existing mappings
            // untouched.
            var features = (Renvilia.PHP.Syntax.LanguageFeatures)131057;

            using (Renvilia.PHP.Syntax.Lexer lexer = new Renvilia.PHP.Syntax.Lexer(snapshot.GetText().AsMemory(), System.Text.Encoding.UTF8, null, features))
            {
                lastBlockIsOpened = false;

                // -1 means no block is currently open. It is reset after every closed block, so a
                // stray close tag is not matched against an earlier opening.
                var nextTokenIsOpenedAtOffset = -1;
                string nextTokenPrefix = null;

                // Set once the end of the file has been reached
                bool reachedEnd = false;

                // Parse the file to get the PHP blocks so that we can tack
                // on the zero-length members for fully realized normalization.
                List<Span> blockSpans = new List<Span>(1);
                while (!reachedEnd)
                {
                    var token = lexer.GetNextToken();

                    switch (token)
                    {
                        case Renvilia.PHP.Syntax.Tokens.T_OPEN_TAG_WITH_ECHO:
                        case Renvilia.PHP.Syntax.Tokens.T_OPEN_TAG:
                            // Only the most recent opening tag counts. An opening tag seen before
                            // a close resets the start.
                            nextTokenIsOpenedAtOffset = lexer.TokenSpan.Start;
                            nextTokenPrefix = lexer.TokenText;
                            break;

                        case Renvilia.PHP.Syntax.Tokens.T_CLOSE_TAG:
                        case Renvilia.PHP.Syntax.Tokens.T_EOF:

                            if (token == Renvilia.PHP.Syntax.Tokens.T_EOF)
                            {
                                reachedEnd = true;

                                // File ends inside a code block && is not terminated.  This means
                                // where we've opened a code block but haven't closed it, we need to assume
                                // that end is the end of the file.  It's not an error!
                                if (nextTokenIsOpenedAtOffset < 0)
                                    break;

                                lastBlockIsOpened = true;
                            }

                            int tokenEndAt;

                            if (token == Renvilia.PHP.Syntax.Tokens.T_EOF)
                            {
                                tokenEndAt = snapshot.Length;
                            }
                            else
                            {
                                // ignore trailing whitespace
                                int wsLength = 0;
                                string tokenText = lexer.TokenText;
                                // Trims trailing whitespace that the lexer includes in the close
                                // token. For example, "?>\n" leaves wsLength = 1, so the span ends
                                // right after "?>".
                                while (tokenText.Length > wsLength && char.IsWhiteSpace(tokenText[tokenText.Length - wsLength - 1]))
                                    wsLength++;

                                tokenEndAt = lexer.TokenSpan.End - wsLength;

                                if (nextTokenPrefix.StartsWith("<?", StringComparison.Ordinal))
                                {
                                    if (!tokenText.StartsWith("?>", StringComparison.Ordinal))
                                        return null;      // unclosed php block
                                }
                                else if (nextTokenPrefix.StartsWith("<script", StringComparison.Ordinal))
                                {
                                    if (!tokenText.StartsWith("</script>", StringComparison.Ordinal))
                                        return null;      // unclosed php block
                                }
                                else
                                {
                                    Debug.Fail("unknown token");
                                }
                            }

                            // Blocks that touch, where the previous end equals the new start, are
                            // merged into one span, so the list stays sorted and non-overlapping.
                            if (blockSpans.Count >= 1 && blockSpans[blockSpans.Count - 1].End == nextTokenIsOpenedAtOffset)
                            {
                                // consecutive block -> join
                                nextTokenIsOpenedAtOffset = blockSpans[blockSpans.Count - 1].Start;
                                blockSpans[blockSpans.Count - 1] = new Span(nextTokenIsOpenedAtOffset, tokenEndAt - nextTokenIsOpenedAtOffset);
                            }
                            else
                            {
                                blockSpans.Add(new Span(nextTokenIsOpenedAtOffset, tokenEndAt - nextTokenIsOpenedAtOffset));
                            }

                            nextTokenIsOpenedAtOffset = -1;
                            break;

                        default:
                            break;
                    }
                }

                // Redundant with the using block, but it is harmless because the lexer is disposed
                // twice only if Dispose tolerates that.
                lexer.Dispose();
                return blockSpans;
            }
        }

        private static StrippedRegion CreateHtmlStrippedRegion(int start, int end)
        {
            return new StrippedRegion(
                start,
                end,
                new StrippedBlock(start, end, StrippedBlockType.HtmlExcludeOpenOrCloseTag, false),
                StrippedRegionType.HtmlBlock,
                AdditionalContentInclusion.IncludeTrailing);
        }

        private static StrippedRegion CreatePhpStrippedRegion(int start, int end)
        {
            return new StrippedRegion(
                start,
                end,
                new StrippedBlock(start, end, StrippedBlockType.HtmlPhp, false),
                StrippedRegionType.Php,
                AdditionalContentInclusion.IncludeNone);
        }

        private bool Update()
        {
            bool modified = false;
            // Obtain PHP blocks from the buffer
            var currentSnapshot = diskBuffer.CurrentSnapshot;
            bool lastBlockIsOpened;
            var phpBlocks = ParsePhpBlocks(currentSnapshot, out lastBlockIsOpened);
            // An unclosed or mismatched block skips the update entirely and keeps the previous
            // projection.
            if (phpBlocks == null) return false;

            if (phpBlocks.Count == 0)
            {
                // The buffer is only cleared on the transition from having blocks to having none,
                // so a file without PHP never rewrites the projection on every edit.
                if (_containsPhpBlocks)
                {
                    CleanPhpBlocks(currentSnapshot);
                    _containsPhpBlocks = false;
                    modified = true;
                }
            }
            else
            {
                modified = UpdatePhpBlocks(currentSnapshot, phpBlocks, lastBlockIsOpened);
                // Set after UpdatePhpBlocks, because UpdatePhpBlocks reads the old value to detect
                // the first update.
                _containsPhpBlocks = true;
            }
            return modified;
        }

        private void CleanPhpBlocks(ITextSnapshot diskBufferCurrentSnapshot)
        {
            // Change the projection buffer text to a simple, predictable string without the language blocks
            PhpProjectionBuffer.SetTextAndMappings("\n<!-- EXTERNAL PHP INERT -->\n", new ProjectionMapping[0], 0);

            // Table the normalization of the buffer to HTML exclude open/close tags/PHP of the whole contents of the file
            // that was previously normalized.
            StrippedBuffer.ReplaceRegions(new List<StrippedRegion>() {
                new StrippedRegion (
                    0,
                    diskBufferCurrentSnapshot.Length,
                    new StrippedBlock(
                        0,
                        diskBufferCurrentSnapshot.Length,
                        StrippedBlockType.HtmlExcludeOpenOrCloseTag,
                        false),
                    StrippedRegionType.HtmlBlock,
                    AdditionalContentInclusion.IncludeTrailing)});
        }

        private bool UpdatePhpBlocks(ITextSnapshot diskBufferCurrentSnapshot, List<Span> blockSpans, bool lastBlockIsOpened)
        {
            // Get the buffers used to manipulate PHP language blocks.
            IHtmProjectionBuffer phpProjectionBuffer = PhpProjectionBuffer;
            IStrippedBuffer strippedBuffer = StrippedBuffer;
            IProjectionBuffer projectionBuffer = phpProjectionBuffer.GetProjectionBuffer() as IProjectionBuffer;

            // If this is the first time that the PHP blocks are updated, associate the
            // PHP language service with the projection buffer at this time.
            if (!_containsPhpBlocks)
            {
                Guid guidPhpLanguageService = new Guid("16b0638d-251a-4705-98d2-5251112c4139");
                Utils.ToIVsTextBuffer(projectionBuffer).SetLanguageServiceID(ref guidPhpLanguageService); // HA: php language service
            }

            // Check first to see if this is going to be a no-op.
            if (!PhpBlocksChanged(blockSpans, projectionBuffer))
            {
                // The php blocks didn't actually change, nothing more is needed.
                return false;
            }

            // The top-level source mapping to the PHP projection buffer (the PHP code blocks
            // of the source file, each preceded by an inert span marker) will be
            // placed into the below array.
            ProjectionMapping[] topLevelSourceMapping = new ProjectionMapping[blockSpans.Count];

            // The projection mapping index matches the block index because each ProjectionMapping entry refers
            // to a PHP code block. The blocks are separated in the projection buffer by <!-- INERT --> markings.

            int sourceProjectionIndex = 0;
            StringBuilder phpBufferBuilder = new StringBuilder(diskBufferCurrentSnapshot.Length);

            // The StrippedBuffer records the source to projection mapping. It normalizes a source buffer
            // to HTML by hiding the PHP language blocks.
            // Example sequence of regions when the PHP is embedded in the middle of the document at offsets x-y:
            // new List<StrippedRegion>() {
            //    new StrippedRegion (0, x, Basic HTML block),
            //    new StrippedRegion (x, y, PHP language block),
            //    new StrippedRegion (y, diskBufferCurrentSnapshot.Length, Basic HTML block)
            // }
            List<StrippedRegion> strippedRegions = new List<StrippedRegion>(blockSpans.Count * 2 + 1);

            int nextSourceHtmlBlockStartIndex = 0;

            const string EXTERNAL_PHP_INERT = "\n<!-- EXTERNAL PHP INERT -->\n";

            for (int codeBlockIndex = 0; codeBlockIndex < blockSpans.Count; codeBlockIndex++)
            {
                Span blockSpan = blockSpans[codeBlockIndex];

                // Calculate the snapshot span of the *visible* text in the block.
                int visibleTextLength = blockSpan.Length;

                // Add a plain HTML normalization entry that covers the span from the
                // end of the previous block to the beginning of this block.
                strippedRegions.Add(CreateHtmlStrippedRegion(nextSourceHtmlBlockStartIndex, blockSpan.Start));

                // Add "normalize PHP to exclude from view" block.
                strippedRegions.Add(CreatePhpStrippedRegion(blockSpan.Start, blockSpan.End));

                // Add the current inert string to the PHP projection buffer.
                phpBufferBuilder.Append(EXTERNAL_PHP_INERT);
                // Assumes InertBufferUtils.InertSpanLength equals EXTERNAL_PHP_INERT.Length.
                // Otherwise every iProjectionStartIndex would drift from the text that was
                // actually built.
                sourceProjectionIndex += InertBufferUtils.InertSpanLength;

                // Add the PHP source code block to the PHP projection buffer.
                phpBufferBuilder.Append(diskBufferCurrentSnapshot.GetText(blockSpan));

                // For example, with blocks [10,20) and [30,45) and marker length m, the projection
                // starts are m and m+10+m, and the lengths are 10 and 15.
                topLevelSourceMapping[codeBlockIndex] = new ProjectionMapping()
                {
                    iSourceStartIndex = blockSpan.Start,
                    iProjectionStartIndex = sourceProjectionIndex,
                    iLength = visibleTextLength,
                    trailingInclusion = lastBlockIsOpened && codeBlockIndex == blockSpans.Count - 1 
                        ? AdditionalContentInclusion.IncludeTrailing : AdditionalContentInclusion.IncludeNone
                };
                // Adjust the source projection index so that it points to the start of the next
                // mapping state within the PHP projection buffer.
                sourceProjectionIndex += visibleTextLength;

                nextSourceHtmlBlockStartIndex = blockSpan.End;
            }

            // For an open final block a synthetic "?>" closes the PHP text inside the projection
            // only. It sits after the last mapping and does not touch the disk buffer.
            string lastPseudoBlock = (lastBlockIsOpened ? "\n?>" : null) + EXTERNAL_PHP_INERT;

            // Add the last inert string to the PHP projection buffer.
            phpBufferBuilder.Append(lastPseudoBlock);

            // Table the normalization of the rest of the file to HTML after the last PHP language.
            strippedRegions.Add(CreateHtmlStrippedRegion(nextSourceHtmlBlockStartIndex, diskBufferCurrentSnapshot.Length));

            // Set the text and language mapping in the PHP projection buffer to include the newly updated PHP language blocks.
            try
            {
                // Exceptions from either replacement are swallowed, and true is still returned. If
                // the projection succeeds and the stripped-region replacement throws, the two can
                // disagree.
                phpProjectionBuffer.SetTextAndMappings(
                    phpBufferBuilder.ToString(),
                    topLevelSourceMapping,
                    topLevelSourceMapping.Length
                    );

                strippedBuffer.ReplaceRegions(strippedRegions);
            }
            catch (Exception)
            {
                // Don't let us crash
            }

            return true;
        }

        /// <summary>
        /// Compare existing PHP projection buffer block spans against a new set.
        /// </summary>
        private static bool PhpBlocksChanged(List<Span> blockSpans, IProjectionBuffer buffer)
        {
            // Relies on the projection's source spans coming back in document order, the same
            // order ParsePhpBlocks produces.
            var oldBlockSpans = buffer.CurrentSnapshot.GetSourceSpans().Where(x => x.Snapshot.ContentType.TypeName != "inert").ToArray();
            var length = blockSpans.Count;

            if (length != oldBlockSpans.Length)
                return true;

            for (int i = 0; i < length; i++)
            {
                // Compares positions only, so an edit inside a block that keeps its boundaries is
                // seen as unchanged.
                if (blockSpans[i] != oldBlockSpans[i].Span)
                    return true;
            }
            return false;
        }
    }
}
