/*
 * Turns an analysis error into quick fixes: the entry point picks a handler by error type, and
 * each handler yields CodeAction objects that pair text edits for the document with a diagnostic
 * built from the error. Unknown type names are matched against the project's types and offered as
 * a case fix, a use statement (edit built by CodeActionsHelper), a fully qualified name or a
 * shortened name. Unknown functions may become $this-> calls, and other errors offer their own
 * suggestion text.
 */
namespace Renvilia.PHP.LanguageServer
{
    using System.Collections.Generic;
    using Renvilia.LanguageServer.Protocol;
    using Renvilia.LanguageServer.Utils;
    using Renvilia.PHP.CodeSense.Parser;
    using Renvilia.PHP.ControlFlow.Analysis;
    using Renvilia.PHP.ControlFlow.Analysis.Errors;
    using Renvilia.PHP.Nodes;
    using Renvilia.PHP.Nodes.Project;
    using Renvilia.PHP.Syntax;
    using Renvilia.PHP.Syntax.Ast;
    using Renvilia.PHP.Text;
    using global::PHP.VisualStudio.Language.Nodes.Ast;
    using global::PHP.VisualStudio.Language.Nodes.Helpers;
    using global::PHP.VisualStudio.Language.Nodes.Project;

    /// <summary>
    /// Provides common code actions (quick fixes) and helpers for their computation.
    /// </summary>
    static class CodeActions
    {
        /// <summary>
        /// Any error that is neither an unknown type nor an unknown function goes to the generic
        /// suggestion handler; an unknown function yields nothing unless its OfType is void.
        /// </summary>
        public static IEnumerable<CodeAction> GetDiagnosticCodeActions(CommonError error, ILineBreaks lines, IProjectContainer project, TextDocumentIdentifier doc)
        {
            if (error is UnknownTypeError unkType)
            {
                return UnknownTypeActions(error, unkType.TypeRef, lines, project, doc);
            }
            else if (error is UnknownFunctionError unkFunction)
            {
                if (unkFunction.OfType.IsVoid)
                {
                    return UnknownFunctionActions(error, unkFunction.Name, unkFunction.ContainingRoutine, lines, project, doc);
                }
                else
                {
                    return System.Array.Empty<CodeAction>();
                }
            }
            else
            {
                return CommonErrorActions(error, lines, project, doc);
            }
        }
        
        /// <summary>
        /// Fully qualified class names get no fixes, translated references are retried with their
        /// original type, and only a simple name such as Foo reaches the name-matching overload; a
        /// relative name like A\Foo, or any other reference kind, yields nothing.
        /// </summary>
        static IEnumerable<CodeAction> UnknownTypeActions(CommonError error, TypeRef tref, ILineBreaks lines, IProjectContainer project, TextDocumentIdentifier doc)
        {
            if (tref is ClassTypeRef classRef)
            {
                var name = classRef.ClassName;
                if (name.IsFullyQualifiedName)
                {
                    return System.Array.Empty<CodeAction>();
                }
                else if (name.IsSimpleName)
                {
                    // Without a containing element the context stays null, and the overload
                    // derives it from the document instead.
                    var naming = (tref.ContainingElement != null) ? tref.GetNamingContext() : null;
                    return UnknownTypeActions(error, new QualifiedNameRef(tref.Span, name), lines, project, doc, naming);
                }
            }
            else if (tref is Renvilia.PHP.Syntax.Ast.TranslatedTypeRef translatedTref)
            {
                return UnknownTypeActions(error, translatedTref.OriginalType, lines, project, doc);
            }

            return System.Array.Empty<CodeAction>();
        }

        /// <summary>
        /// Runs lazily as an iterator, so the node lookup and the scan of all project types happen
        /// only as the caller enumerates the result.
        /// </summary>
        static IEnumerable<CodeAction> UnknownTypeActions(
            CommonError error,
            QualifiedNameRef qname, ILineBreaks lines, IProjectContainer project, TextDocumentIdentifier doc, NamingContext naming = null)
        {
            var node = NodeUtils.GetNode(project, doc);
            if (node == null) yield break;               // node was not found
            // The namespace context in effect at the start of the name is used, so suggestions
            // reflect the namespace and use statements active there.
            if (naming == null && node is GlobalCodeNode gnode) naming = gnode.GetNamespaceContext(qname.Span.Start);   // or use headnode

            // suggest matching type names
            foreach (var t in project.Tables.Types)
            {
                if (t.QualifiedName.IsSimpleName && naming.CurrentNamespace.HasValue == false)
                    continue;
                // Only the last name segment is compared, ignoring case, so Foo, foo and FOO all
                // match a type App\Foo.
                if (!CodeActionsHelper.IsTheSameName(t.QualifiedName.Name, qname.QualifiedName.Name))
                    continue;

                var samecase = t.QualifiedName.Name.Value == qname.QualifiedName.Name.Value;
                // If only the case differs and the bare correct-case name already resolves to this
                // type here (e.g. foo with use App\Foo present), replacing the text with Foo is
                // the only fix offered for this type.
                if (!samecase && new QualifiedName(t.QualifiedName.Name).Translate(naming, false) == t.QualifiedName)
                {
                    yield return new CodeAction(t.QualifiedName.Name.Value, doc.Uri, new TextEdit(qname.Span.ToRange(lines), t.QualifiedName.Name.Value)) { diagnostics = new[] { ErrorUtils.ToDiagnostic(lines, error) } };
                    continue;
                }

                var namingedit = CodeActionsHelper.UseStatementEdit(lines, project, doc, qname.Span.Start, t.QualifiedName);
                if (namingedit != null)
                {
                    var edits = new[] { namingedit };

                    // When the case differs, the use statement is paired with a rewrite of the
                    // name, so foo with type App\Foo becomes Foo plus use App\Foo;.
                    if (!samecase)
                    {
                        edits = new[]{
                            new TextEdit(qname.Span.ToRange(lines), t.QualifiedName.Name.Value),
                            namingedit
                        };
                    }

                    yield return new CodeAction($"use {t.QualifiedName.ToString()}", doc.Uri, edits) { diagnostics = new[] { ErrorUtils.ToDiagnostic(lines, error) } };
                }

                // suggest using fully qualified name
                var fqn = $"\\{t.QualifiedName.ToString()}";
                yield return new CodeAction(fqn, doc.Uri, new TextEdit(qname.Span.ToRange(lines), fqn)) { diagnostics = new[] { ErrorUtils.ToDiagnostic(lines, error) } };

                // suggest the name shortened within the current naming context
                var shortname = NameHelpers.ShortenName(fqn, naming);
                // The shortened form is offered only when the naming context actually changes the
                // fully qualified text.
                if (shortname != fqn)
                {
                    yield return new CodeAction(shortname, doc.Uri, new TextEdit(qname.Span.ToRange(lines), shortname)) { diagnostics = new[] { ErrorUtils.ToDiagnostic(lines, error) } };
                }
            }
        }
        #region UnknownFunctionActions
        /// <summary>
        /// Offers $this-&gt;name when an unqualified call inside a routine with a type context
        /// names a method that the class reference graph finds for that type; e.g. save() becomes
        /// $this-&gt;save.
        /// </summary>
        static IEnumerable<CodeAction> UnknownFunctionActions(CommonError error, TranslatedQualifiedName qname, IRoutine routine, ILineBreaks lines, IProjectContainer project, TextDocumentIdentifier doc)
        {
            var name = qname.OriginalName;

            // try matching with a member of current type context
            if (name.IsSimpleName && !name.IsFullyQualifiedName && routine != null && routine.TypeCtx != null)
            {
                var graph = project.GetClassRefGraph();
                var method = graph[routine.TypeCtx.QualifiedName];
                if (method.HasMethod(name.Name, graph))
                {
                    var fix = "$this->" + name.Name.Value;
                    yield return new CodeAction(fix, doc.Uri, new TextEdit(qname.Span.ToRange(lines), fix)) { diagnostics = new[] { ErrorUtils.ToDiagnostic(lines, error) } };
                }
            }
        }
        #endregion

        /// <summary>
        /// Generic code actions for errors providing a suggestion.
        /// </summary>
        static IEnumerable<CodeAction> CommonErrorActions(CommonError error, ILineBreaks lines, IProjectContainer project, TextDocumentIdentifier doc)
        {
            // Null and empty suggestions both produce no action; otherwise the whole error span is
            // replaced by the suggestion.
            if (error.Suggestion != null && error.Suggestion != string.Empty)
            {
                return new[] { new CodeAction(error.Suggestion, doc.Uri, new TextEdit(error.Span.ToRange(lines), error.Suggestion)) { diagnostics = new[] { ErrorUtils.ToDiagnostic(lines, error) } } };
            }

            return System.Array.Empty<CodeAction>();
        }
    }
}
