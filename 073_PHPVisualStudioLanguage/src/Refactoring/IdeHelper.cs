using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Navigation;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using PHP.VisualStudio.Language.Refactoring;
using PHP.VisualStudio.Language.Refactoring.Implementation;
using PHP.VisualStudio.Language.Refactoring.PreviewChanges;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// The rename and find-references commands of PHP code, and their messages in the output window.
    /// </summary>
    internal static class IdeHelper
    {
        #region Output

        /// <summary>Clears the output pane of the refactorings.</summary>
        public static void ClearOutput()
        {
            Renvilia.VisualStudio.Shell.OutputWindow.StandardOutputPane.General()?.Clear();
        }

        /// <summary>Writes <paramref name="message"/> to the output pane.</summary>
        public static void OutputMessage(string message)
        {
            ShellUtils.OutputMessage(message);
        }

        /// <summary>
        /// Writes a change made at the zero-based <paramref name="line"/> and <paramref name="column"/> of <paramref name="fileName"/>,
        /// as <c>file(line,column): text</c> so a double click in the output window opens the place.
        /// </summary>
        public static void OutputOperation(string fileName, int line, int column, string text)
        {
            ShellUtils.OutputMessage($"{fileName}({line + 1},{column + 1}): {text}", false);
        }

        #endregion

        /// <summary>
        /// Whether <paramref name="token"/> is a name that can be renamed (an identifier, a possibly qualified name or a variable).
        /// </summary>
        public static bool IsRenameableToken(TokenInfo token)
        {
            switch (token.Token)
            {
                case Tokens.T_STRING:
                case Tokens.T_VARIABLE:
                case Tokens.T_NAME_QUALIFIED:
                case Tokens.T_NAME_FULLY_QUALIFIED:
                case Tokens.T_NAME_RELATIVE:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The Rename command: selects the name at the caret, so that typing the new name over it offers the rename
        /// of all its references (see <c>PhpRenameSuggestions</c>).
        /// </summary>
        public static void DoRename(ITextView view)
        {
            var caret = view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);
            if (caret == null)
            {
                return;
            }

            var point = caret.Value;
            var tokens = point.Snapshot.TextBuffer.GetTokens();
            int index = tokens.FindTokenAt(point.Position);
            if (index > 0 && !IsRenameableToken(tokens[index]) && tokens[index].Span.Start == point.Position)
            {
                index--;
            }

            if (index < 0 || !IsRenameableToken(tokens[index]))
            {
                return;
            }

            var span = tokens[index].Span;
            if (tokens[index].Token == Tokens.T_VARIABLE && span.Length > 1)
            {
                // the name without the leading '$'
                span = Renvilia.PHP.Text.Span.FromBounds(span.Start + 1, span.End);
            }

            var mapped = view.BufferGraph.MapUpToBuffer(new SnapshotSpan(point.Snapshot, span.Start, span.Length), SpanTrackingMode.EdgeExclusive, view.TextBuffer);
            if (mapped.Count == 1)
            {
                view.Selection.Select(mapped[0], false);
                view.Caret.MoveTo(mapped[0].End);
            }
        }

        /// <summary>
        /// The Find All References command: lists the references of the symbol at the caret in the Find Symbol Results window.
        /// </summary>
        public static void HandleFindReferences(ITextView view)
        {
            var caret = view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);
            if (caret == null)
            {
                return;
            }

            var refs = FindReferences(caret.Value.Snapshot.TextBuffer, caret.Value.Position, out var node);
            if (node != null)
            {
                NavigationHelpers.ShowFindSymbolResults(refs, node.ElementName);
            }
        }

        /// <summary>
        /// Renames the symbol at <paramref name="position"/> of <paramref name="buffer"/> from <paramref name="oldName"/> to
        /// <paramref name="newName"/> in all its references; with <paramref name="preview"/> the changes are shown in the
        /// Preview Changes dialog first.
        /// </summary>
        public static void Rename(ITextView view, ITextBuffer buffer, int position, string newName, string oldName, bool preview)
        {
            var refs = FindReferences(buffer, position, out var node);
            if (node == null)
            {
                return;
            }

            Rename(node, refs, oldName, newName, preview);
        }

        /// <summary>
        /// Renames the class <paramref name="typename"/> to <paramref name="newTypeName"/> (a name without namespace) in the files of <paramref name="project"/>.
        /// </summary>
        public static void RenameClass(ProjectContainer project, QualifiedName typename, string newTypeName, bool preview)
        {
            var node = new NodeInfo() { ElementName = typename.ToString(), NodeKind = NodeKind.Type };
            var types = new RefactoringTypeProvider(project);
            var refs = RefactoringFactory.FindReferencesAt(project.Files, types, node).ToArray();

            Rename(node, refs, typename.Name.Value, newTypeName, preview);
        }

        static void Rename(INodeInfo node, IEnumerable<NodeReference> refs, string oldName, string newName, bool preview)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var items = refs.Select(r => Tuple.Create(r, newName)).ToArray();
            if (items.Length == 0)
            {
                return;
            }

            using (var sources = new SourceCodeHelper())
            using (var engine = new PreviewChangesEngine(Renvilia.VisualStudio.Shell.Services.GlobalProvider, oldName, newName, node, items, sources))
            {
                if (preview && Renvilia.VisualStudio.Shell.Services.GetService<IVsPreviewChangesService, SVsPreviewChangesService>() is IVsPreviewChangesService previewService)
                {
                    Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(previewService.PreviewChanges(engine));
                }
                else
                {
                    engine.ApplyChanges();
                }
            }
        }

        /// <summary>
        /// The references of the symbol at <paramref name="position"/> of <paramref name="buffer"/> in the files of its project.
        /// </summary>
        static NodeReference[] FindReferences(ITextBuffer buffer, int position, out INodeInfo node)
        {
            node = null;

            var provider = AstProvider.GetProvider(buffer);
            var project = provider?.Project;
            var ast = provider?.Ast;
            if (project == null || ast == null)
            {
                return Array.Empty<NodeReference>();
            }

            var types = new RefactoringTypeProvider(project);
            var fileAt = GlobalCodeNode.GetNode(ast);
            var textVersion = AstProperties.GetTextVersion(ast);
            int astPosition = textVersion != null ? Utils.TrackPosition(position, buffer.CurrentSnapshot.Version, textVersion) : position;

            return RefactoringFactory.FindReferencesAt(project.Files, types, fileAt, astPosition, out node).ToArray();
        }
    }
}
