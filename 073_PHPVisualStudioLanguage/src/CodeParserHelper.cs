using System.IO;
using System.Diagnostics;
using System.ComponentModel.Design;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Builds syntax trees for editor buffers or raw strings and attaches the document, snapshot
    /// and errors to the unit.
    /// </summary>
    internal static class CodeParserHelper
    {
        /// <summary>
        /// Parses single PHP source file.
        /// </summary>
        /// <param name="project">Project to which the source file belongs or <c>null</c>.</param>
        /// <param name="document">File of the source to be parsed or <c>null</c>.</param>
        /// <param name="snapshot">Snapshot of the source to be parsed. Cannot be <c>null</c>.</param>
        /// <param name="errors">Ouput array of errors in the code or <c>null</c> if errors were not processed.</param>
        /// <returns>Unit with all language elements.</returns>
        public static AstSourceUnit ParseCode(IProjectContainer project, ITextDocument document, ITextSnapshot snapshot, out CommonError[] errors)
        {
            Debug.Assert(snapshot != null);
            ExceptionUtils.ThrowIfNull(snapshot);


            var errorSink = new ErrorCollection();
            AstSourceUnit ast;
            PhpNodesFactory sink;

            // Watch-window text is lexed as already inside script code, since it has no opening
            // tag.
            AstHelpers.CreateUnit(
                project,
                snapshot.GetText(),
                SourceFile(project, document?.FilePath),
                errorSink,
                initialState: document.IsWatchWindowFile() ? Renvilia.PHP.Syntax.Lexer.LexicalStates.ST_IN_SCRIPTING : Renvilia.PHP.Syntax.Lexer.LexicalStates.INITIAL,
                out ast,
                out sink);

            // These flags must be set before Parse, since the factory records them while building
            // nodes.
            sink.RememberLiteralSourceText = true;
            sink.RememberEncapsedExpressions = true;
            ast.Parse(sink, errorSink);

            // Errors are taken after parsing and mapped against the snapshot so spans avoid
            // non-code projection regions.
            errors = errorSink.GetErrors(snapshot);
            SetProperties(ast, project, sink, errors, document, snapshot);

            // The factory is disposed only after SetProperties has used it.
            sink.Dispose();
            return ast;
        }

        /// <summary>
        /// Parses a single PHP source file.
        /// </summary>
        /// <param name="project">Project to which the source file belongs. May be <c>null</c> for no project context.</param>
        /// <param name="fileName">Name of the source file.</param>
        /// <param name="code">Source code to be parsed.</param>
        /// <param name="errors">Output array of errors in the source code.</param>
        /// <returns>Unit with all language elements.</returns>
        public static SourceUnit ParseCode(IProjectContainer project, string fileName, string code, out CommonError[] errors)
        {
            ExceptionUtils.ThrowIfNull(code, "code");


            var errorSink = new ErrorCollection();
            AstSourceUnit ast;
            PhpNodesFactory sink;
            AstHelpers.CreateUnit(project, code, fileName, errorSink, Renvilia.PHP.Syntax.Lexer.LexicalStates.INITIAL, out ast, out sink);

            sink.RememberLiteralSourceText = true;
            sink.RememberEncapsedExpressions = true;
            ast.Parse(sink, errorSink);

            // Without a snapshot no projection mapping is done and spans stay as parsed.
            errors = errorSink.GetErrors(null);
            SetProperties(ast, project, sink, errors, null, null);

            sink.Dispose();
            return ast;
        }

        /// <summary>
        /// Empty AST, valid state.
        /// </summary>
        public static GlobalCode CreateEmptyAst(IProjectContainer project, string path, string code, ITextSnapshot snapshot)
        {
            var ast = new AstSourceUnit(code, SourceFile(project, path), project.LanguageFeatures);
            ast.SetEmptyAst();

            SetProperties(ast, project, null, null, null, snapshot);

            return ast.Ast;
        }

        // GetSourceFile
        private static string SourceFile(IProjectContainer project, string fname)
        {
            // With no file path a placeholder name in the project directory, or a fixed root,
            // keeps the unit's path non-null.
            return fname ?? Path.Combine(project?.ProjectDir ?? @"c:\", "dummy.php");
        }

        /// <summary>
        /// Document and snapshot are stored only when given, so the property getters return null
        /// otherwise.
        /// </summary>
        private static void SetProperties(IPropertyCollection props, IProjectContainer project, PhpNodesFactory sink, CommonError[] errors, ITextDocument document, ITextSnapshot snapshot)
        {
            // set common source unit properties:
            AstHelpers.FinalizeSourceUnitProperties(props, project, sink, errors);

            // set additional properties
            if (document != null)
            {
                props.SetProperty(document);
            }
            if (snapshot != null)
            {
                props.SetProperty(snapshot);
            }
        }
    }
}
