/*
 * Handles symbol rename requests. It resolves every reference to the symbol at the request
 * position, groups the references by file, and answers through the message writer with either a
 * workspace edit or an error. Files without an AstSourceUnit are dropped, and a syntax error in
 * any remaining file cancels the whole rename. Only functions, labels, member names and variables
 * are renamed. NodeReplacement derives each reference's new text from its current text, so the $
 * prefix and quoting carry over.
 */
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.LanguageServer.JsonRpc;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Linq;

namespace Renvilia.LanguageServer.Utils
{
    public static class RefactoringUtils
    {
        #region Rename

        /// <summary>
        /// Yields null when the file's containing source unit is not an AstSourceUnit;
        /// RenameSymbol's filter relies on this to drop such files.
        /// </summary>
        private static AstSourceUnit GetAstUnit(this IFileInfo r) => r.Ast.ContainingSourceUnit as AstSourceUnit;

        internal static void RenameSymbol(object requestId, RenameParams renameParams, ProjectContainer project, MessageWriter writer)
        {
            INodeInfo source;

            // The out parameter source receives the node the references were resolved for, and it
            // decides below whether the rename is allowed.
            var references = NodeUtils.ResolveReferences(renameParams, project, out source, false)
                .GroupBy(x => x.File)
                .Where(x => x.Key.GetAstUnit() != null);

            // A single file with a syntax error stops the rename before any edit is built.
            if (references.Any(c => c.Key.GetAstUnit().HasSyntaxError))
            {
                writer.WriteErrorResponse(requestId, LanguageServerErrors.RefactoringSyntaxError);
                return; // Refactoring inside syntax error files is prohibited.
            }

            // Any other node kind, or a null source, falls through to the constructs error below.
            if (source != null &&
                (source.NodeKind == NodeKind.Function ||
                source.NodeKind == NodeKind.Label ||
                source.NodeKind == NodeKind.MemberName ||
                source.NodeKind == NodeKind.Variable))
            {
                // Any exception while building the edit, such as NodeReplacement rejecting an
                // empty new name, is turned into the constructs error response.
                try
                {
                    // The keys are URIs built from each file name, and each value holds every edit
                    // for that file, with spans converted to ranges through the file's line
                    // breaks.
                    writer.WriteResultResponse(requestId, new WorkspaceEdit
                    {
                        Changes = references.ToDictionary(
                            r => new Uri(r.Key.FileName).ToString(),
                            r => r.Select(n =>
                            {
                                var unit = r.Key.GetAstUnit();

                                return new TextEdit
                                {
                                    Range = n.Span.ToRange(unit.LineBreaks),
                                    NewText = NodeReplacement(n, source, unit, renameParams.NewName)
                                };
                            }).ToArray())
                    });
                }
                catch
                {
                    //Changes could not be determined for rename.
                    writer.WriteErrorResponse(requestId, LanguageServerErrors.RefactoringConstructsError);
                }
                // Returning here keeps the constructs error below from being written a second time
                // for handled kinds.
                return;
            }

            writer.WriteErrorResponse(requestId, LanguageServerErrors.RefactoringConstructsError);
        }

        /// <summary>
        /// Message of the exception NodeReplacement throws for a kind it does not handle.
        /// </summary>
        const string IncorrectSourceKind = "Renamed element must be a variable, a function or a type.";

        /// <summary>
        /// Returns text which should replace the search term (it is original constructs name representation - 
        /// all tipe renaming will respect old text with equal case.
        /// </summary>
        private static string NodeReplacement(NodeReference node, INodeInfo source, AstSourceUnit unit, string newText)
        {
            // A null or empty name throws here; RenameSymbol's catch turns this into an error
            // response.
            if (string.IsNullOrEmpty(newText))
                throw new ArgumentException(nameof(newText));

            var oldText = unit.Code.GetText(node.Span);

            // Labels and member names shape the replacement from the declaration's own text, read
            // from the source's file rather than from the reference's file.
            if (source.NodeKind == NodeKind.Label || source.NodeKind == NodeKind.MemberName)
            {
                return RefactoringHelper.QuotedNameReplacement(((AstSourceUnit)source.File.Ast.ContainingSourceUnit)
                    .Code.GetText(source.ElementSpan), oldText, newText);
            }

            if (source.NodeKind == NodeKind.Function || source.NodeKind == NodeKind.Variable)
            {
                // For example, old text "$count" with new name "total" gives "$total"; a name
                // already starting with $ is kept as given. The empty-name check above ensures
                // that newText[0] exists.
                if (oldText[0] == '$' && newText[0] != '$')  //Variables keep their '$' prefix
                    newText = "$" + newText;
                return RefactoringHelper.GlobalVarReplacement(oldText, newText);
            }

            throw new ArgumentException(IncorrectSourceKind);
        }

        #endregion
    }
}
