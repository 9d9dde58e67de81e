using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LSP.Services;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.LanguageServer.Services
{
    /// <summary>
    /// Computes the nested selection chain for expand-selection, innermost range first and each
    /// parent enclosing the previous one.
    /// </summary>
    internal class SelectionRangeProvider
    {
        readonly PhpArtifactsProvider artifactsProvider;

        readonly IWorkspaceHost host;

        public SelectionRangeProvider(IWorkspaceHost host, PhpArtifactsProvider artifactsProvider)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            this.artifactsProvider = artifactsProvider;
        }

        public SelectionRange ResolveAt(IFileInfo fileInfo, int position)
        {
            ILangElement foundElement = null;

            var artifacts = artifactsProvider.GetPhpArtifacts(fileInfo.GetTextDocument());
            bool inElegibleArea = false;

            // Positions outside every PHP artifact, for example in inline HTML, get no element, so
            // the result is null.
            foreach (var artifact in artifacts)
            {
                if (artifact.outerSpan.Contains(position))
                {
                    inElegibleArea = true;
                    break;
                }
            }

            if (inElegibleArea)
            {
                var descendantElements = fileInfo.Ast
                    .ElementsWhile(e =>
                    {
                        // Span-less namespace and global code wrappers are still descended so that
                        // their children are reached.
                        if (!e.Span.IsValid)
                        {
                            return e is NamespaceDecl || e is GlobalCode;
                        }

                        // elements containing our position of interest are always descended
                        if (e.Span.Start <= position && e.Span.End >= position)
                        {
                            return true;
                        }

                        // descend into elements possibly containing a doc comment for our item of interest
                        if (e.Span.Start > position && e.GetPHPDoc() is { } docComment && docComment.Span.Contains(position))
                        {
                            return true;
                        }

                        // Simple-syntax namespaces (namespace X;) are entered for any later
                        // position, since their span may not cover the statements that follow
                        // them.
                        if (e is NamespaceDecl { IsSimpleSyntax: true } && position >= e.Span.Start)
                        {
                            return true;
                        }

                        return false;
                    });

                foreach (var element in descendantElements)
                {
                    if (!IsAllowedSelection(element))
                    {
                        continue;
                    }

                    if (!element.Span.Contains(position))
                    {
                        continue;
                    }

                    // Keeps the smallest allowed element containing the position; on equal lengths
                    // the first one found wins.
                    if (foundElement != null && foundElement.Span.Length <= element.Span.Length)
                    {
                        continue;
                    }

                    foundElement = element;
                }
            }

            return CreateSelectionRange(fileInfo.GetSourceUnit().LineBreaks, foundElement);
        }

        /// <summary>
        /// Namespaces are excluded even when their span is valid.
        /// </summary>
        static bool IsAllowedSelection(ILangElement element) => element is not null and
            {
                Span.IsValid: true
            }
            and not NamespaceDecl and
            (
                // This is very broad to catch most of the locations.
                // Besides that, not sure which specific elements have to be excluded.
                // For example, we need to exclude the method invocation argument list expression, but we won't exclude the constructor invocation
                // the list is definitely a lot more now in tandem with other projects. If something seems off, every element should be carefully
                // evaluated and tested
                IStatement or
                IFunctionDeclaration or
                TypeMemberDecl or
                IArrayExpression or
                IMatchEx or
                IMatchArm or
                IDocBlock or
                SwitchItem or
                UseStatement or
                UseBase or
                EncapsedExpression or
                ConditionalEx or
                FormalParam or
                TypeRef
            );

        /// <summary>
        /// Builds the chain recursively from the outermost container, so each range is the parent
        /// of the one inside it.
        /// </summary>
        SelectionRange CreateSelectionRange(ILineBreaks linebreaks, ILangElement element)
        {
            if (element == null)
            {
                return null;
            }

            Protocol.SelectionRange result = CreateSelectionRange(linebreaks, element.ContainingElement);

            // special handling for named functions; desired order from bottom up: 
            // - node range
            // - signature range
            // - function node range
            // other elements get their doc comment range in between
            if (element.ContainingElement is INamedFunctionDeclaration function && function.Signature.Span.Contains(element.Span.Start))
            {
                result = new Protocol.SelectionRange()
                {
                    Range = function.Signature.Span.ToRange(linebreaks),
                    Parent = result,
                };
            }
            else if (element.GetPHPDoc() is { } doc && doc != element)
            {
                result = new Protocol.SelectionRange()
                {
                    Range = Span.FromBounds(doc.Span.Start, element.Span.End).ToRange(linebreaks),
                    Parent = result,
                };
            }

            // Ancestors that are not allowed add no own range, but their signature or doc range is
            // still kept.
            if (!IsAllowedSelection(element))
            {
                return result;
            }

            return new Protocol.SelectionRange
            {
                Range = element.Span.ToRange(linebreaks),
                Parent = result,
            };
        }
    }
}
