/*
 * Builds LSP workspace edits for renaming a PHP symbol. The request overload checks the feature
 * and the new name, resolves the project and every workspace reference to the symbol, and returns
 * null for ignored positions or throws when the symbol is not supported. The second overload
 * groups references by file, fails the whole rename if any file lacks a complete source unit, and
 * emits one text edit per file plus an optional file rename when a type declaration matches its
 * file name. Edits point to the two annotations by id, and s_annotations sends both with every
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Resources;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace Renvilia.PHP.LanguageServer.Services
{
    internal static class RefactoringUtils
    {
        /// <summary>
        /// NeedsConfirmation makes the client ask the user before applying edits carrying this
        /// annotation.
        /// </summary>
        internal static readonly ChangeAnnotation s_NotSafeChangeAnnotation = new ChangeAnnotation
        {
            NeedsConfirmation = true,
            Description = LanguageServer.Resources.Resources.RefactoringUnsafeChangeLabel,
            Label = LanguageServer.Resources.Resources.RefactoringUnsafeChangeLabel,
        };

        /// <summary>
        /// Marks changes the user should look at before accepting, including the file rename.
        /// </summary>
        private static readonly ChangeAnnotation s_PreviewChangeAnnotation = new ChangeAnnotation
        {
            NeedsConfirmation = true,
            Description = "The refactoring should be reviewed.",
            Label = "Needs review",
        };

        /// <summary>
        /// Keys are the field names, matching the nameof values written into AnnotationId below, so
        /// ids and entries stay in step.
        /// </summary>
        private static readonly Dictionary<string, ChangeAnnotation> s_annotations = new()
            {
                { nameof(s_NotSafeChangeAnnotation), s_NotSafeChangeAnnotation },
                { nameof(s_PreviewChangeAnnotation), s_PreviewChangeAnnotation },
            };

        /// <returns>WorkspaceEdit or null when the symbol is not supported.</returns>
        internal static WorkspaceEdit RenameSymbol(IWorkspaceHost host, RenameParams lspParams)
        {
            // The feature check runs before any parameter validation or lookup.
            Product.ThrowIfInactive(VsCodeFeatures.RenameRefactoring);

            // Null or empty names are rejected, but whitespace-only names pass this check.
            if (string.IsNullOrEmpty(lspParams.NewName))
            {
                throw new NotSupportedException("New name cannot be empty.");
            }

            WorkspaceProject project = host.ResolveProjectContainer((ClientUri)lspParams.TextDocument.Uri);
            // source comes back null when no symbol could be resolved at the requested position.
            IEnumerable<NodeReference> symbolReferences = NodeUtils.ResolveReferences(host, lspParams, project, out INodeInfo source, ResolveScope.EntireWorkspace);

            if (source == null)
            {
                // Positions in comments, strings or characters, or in files that cannot be found,
                // yield null instead of an error.
                if (IsIgnoredPosition(lspParams, project))
                {
                    return null;
                }

                // This goes to the client as a response error; message should be localized and user friendly.
                throw new NotSupportedException(Resources.Resources.RefactoringNotSupported);
            }

            return RenameSymbol(source, symbolReferences, lspParams.NewName, project);
        }

        internal static WorkspaceEdit RenameSymbol(INodeInfo source, IEnumerable<NodeReference> symbolReferences, string newName, ProjectContainer project)
        {
            // Grouping by file gives exactly one TextDocumentEdit per file that holds references.
            IEnumerable<IGrouping<IFileInfo, NodeReference>> filteredByFile = symbolReferences.GroupBy(x => x.File);
            List<object> documentChanges = new();

            foreach (var fileChanges in filteredByFile)
            {
                // Any reference in a file without a source unit aborts the whole rename, so no
                // partial edit is returned.
                if (!SpanUtils.TryGetSourceUnit(fileChanges.Key, out PhpSourceUnit unit))
                {
                    throw new InvalidOperationException(Resources.Resources.RefactoringNonUserCodeRename);
                }

                if (unit.HasIncompleteAst)
                {
                    throw new InvalidOperationException(Resources.Resources.RefactoringSyntaxError);
                }

                // when the definition symbol is selected -> declaration is a type -> file name is same as the class name -> renamed file
                bool renameFileRefactoring = false;

                // The document is identified by the absolute URI built from the file's path, with
                // no version given.
                documentChanges.Add(new TextDocumentEdit
                {
                    TextDocument = new OptionalVersionedTextDocumentIdentifier
                    {
                        Uri = new Uri(fileChanges.Key.FileName).AbsoluteUri,
                    },
                    Edits = fileChanges
                            .Select(n =>
                            {
                                // mark as a change of compatibility when we are in 
                                // - namespace block definition (changing a file is sufficient enough ... LT be nice if we could update the block)
                                // - referenced in a file not included in the project (different semantic files could mix in that file, hard to fix) 
                                AnnotatedAndSnippetTextEdit nodeReplacement = NodeReplacement(n, source, unit, newName, out bool isPreview);
                                // A non-safe reference other than the source declaration itself,
                                // or any reference outside the source file when renaming a fully
                                // qualified name, needs confirmation; e.g. a non-safe reference at
                                // the source's own span gets the preview annotation instead.
                                if ((!n.IsSafe && (n.File != source.File || n.Span != source.ElementSpan)) || (source.NodeKind == NodeKind.FullyQualifiedName && n.File != source.File))
                                {
                                    nodeReplacement.AnnotationId = nameof(s_NotSafeChangeAnnotation);
                                }
                                else if (isPreview)
                                {
                                    nodeReplacement.AnnotationId = nameof(s_PreviewChangeAnnotation);
                                }

                                // extra refactoring => rename a filename to reflect the type name when used in declaration
                                if (n.IsDeclaration
                                    && n.Element is NamedTypeDecl typeDecl
                                    && PathUtils.GetFileName(unit.FilePath.AsSpan()).Equals(typeDecl.Name.Name.Value + ".php", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The file name compare ignores case, so class Foo declared in
                                    // foo.php still triggers the file rename.
                                    renameFileRefactoring = true;
                                }

                                // References for which GenerateRename produced null text are
                                // dropped by the following filter.
                                return nodeReplacement;
                            })
                            .Where(x => x.NewText != null)
                            .ToArray()
                });

                // The file rename is added after this file's text edits, so those edits target the
                // old URI first.
                if (renameFileRefactoring)
                {
                    // With ignoreIfExists set and overwrite off, an existing target file is left
                    // untouched and the rename is skipped.
                    documentChanges.Add(new RenameFile()
                    {
                        AnnotationId = nameof(s_PreviewChangeAnnotation),
                        oldUri = unit.FilePath,
                        newUri = PathUtils2.ChangeFileName(unit.FilePath, newName.Trim() + ".php"),
                        options = new RenameFileOptions()
                        {
                            ignoreIfExists = true,
                            overwrite = false,
                        },
                    });
                }
            }

            // The whole annotation dictionary is sent even if no edit uses one of them.
            return new WorkspaceEdit
            {
                DocumentChanges = documentChanges!,
                ChangeAnnotations = s_annotations,
            };
        }

        /// <summary>
        /// The reference span is mapped through the unit's text mapping into a source document
        /// range; isPreview mirrors the reference's IsSafe flag.
        /// </summary>
        private static AnnotatedAndSnippetTextEdit NodeReplacement(NodeReference n, INodeInfo source, PhpSourceUnit unit, string newName, out bool isPreview)
        {
            isPreview = !n.IsSafe;
            return new(
                unit.TextMapping.MapToSourceRange(n.Span, false, false),
                n.GenerateRename(source.NodeKind, newName));
        }

        /// <summary>
        /// Checks whether the given file position is inside a comment or within a manual php file.
        /// </summary>
        private static bool IsIgnoredPosition(RenameParams lspParams, ProjectContainer project)
        {
            // A file that cannot be found is treated as ignored, which makes the rename return
            // null.
            IFileInfo parsedFile = NodeUtils.GetNode(project, lspParams.TextDocument);
            if (parsedFile == null)
            {
                return true;
            }

            // If no token buffer is available, the position is not ignored and the caller throws
            // instead.
            if (NodeUtils.TryGetTokensBuffer(parsedFile, out var unit, out _, out var tokensBuffer))
            {
                // Get the source unit version position
                if (unit.TextMapping.TryMapFromSource(lspParams.Position, out int snapshotOffset, SnapshotContext.LatestSnapshot, false))
                {
                    // The token is looked up at the offset mapped from the LSP position into the
                    // latest snapshot.
                    var ti = tokensBuffer.FindTokenAt(snapshotOffset);
                    var tokenType = tokensBuffer[ti].Token;

                    switch (tokenType)
                    {
                        case Tokens.T_COMMENT:
                        case Tokens.T_DOC_COMMENT:
                        // For chars and strings inside manuals, we will not be accessing md files
                        // to get the definition, we should provide some tooltip if hover information 
                        // is available.
                        case Tokens.T_CHARACTER:
                        case Tokens.T_STRING:
                            // Comment, doc comment, character and string tokens make the position
                            // ignored.
                            return true;
                    }
                }
            }

            // Any other token, or a failed position mapping, counts as a real unsupported symbol.
            return false;
        }
    }
}
