using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes;

namespace PHP.VisualStudio.Language.Editor
{
    #region TextDocumentExtension

    /// <summary>
    /// Extenion method on <see cref="ITextDocument"/>.
    /// </summary>
    public static class TextDocumentExtension
    {
        /// <summary>
        /// Returns null when the view has no data model, no document buffer, or no document
        /// registered for that buffer.
        /// </summary>
        internal static ITextDocument GetTextDocument(this ITextView view)
        {
            ITextDocument document = null;
            var model = view.TextDataModel;
            if (model != null)
            {
                var buffer = model.DocumentBuffer;
                if (buffer != null)
                {
                    EditorParts.TextDocumentFactoryService.TryGetTextDocument(buffer, out document);
                }
            }

            return document;
        }

        internal static IProjectContainer ResolveProject(this ITextDocument document)
        {
            if (document == null || document.TextBuffer == null)
            {
                return null;
            }

            // The project is resolved once per buffer and then cached in the buffer properties. A
            // later change of project is not seen for that buffer.
            return document.TextBuffer.Properties.GetOrCreateSingletonProperty<IProjectContainer>(() => {
                return SolutionHierarchy.GetInstance().ResolveProject(document);
            });
        }
        
        /// <summary>
        /// Gets the language features allowed for given <see cref="ITextDocument"/>.
        /// The features however may be discarded during parsing (some features does not exists for older PHP).
        /// </summary>
        /// <remarks>
        /// For affected documents which are not associated with any project default features will be returned.
        /// </remarks>
        public static LanguageFeatures GetPhpLanguageFeatures(this ITextDocument document)
        {
            var project = document.ResolveProject();
            if (project != null)
            {
                return project.LanguageFeatures;
            }

            // Documents without a project get the parser's default feature set.
            return Renvilia.PHP.Syntax.LanguageFeatures.Default;
        }

        internal static bool IsWatchWindowFile(this ITextBuffer buffer)
        {
            ITextDocument document = null;
            if (buffer != null)
            {
                EditorParts.TextDocumentFactoryService.TryGetTextDocument(buffer, out document);
            }

            return IsWatchWindowFile(document);
        }

        internal static bool IsWatchWindowFile(this ITextDocument document)
        {
            // The debugger watch window is recognized only by the exact file path "Temp.txt". The
            // comparison is ordinal and case-sensitive.
            return document != null && document.FilePath == "Temp.txt";
        }
    }

    #endregion
}
