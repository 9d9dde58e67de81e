using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Ast;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using static Renvilia.PHP.ControlFlow.TypeRef.TypeRefContext;
using ITypeNode = Renvilia.PHP.Nodes.ITypeNode;
using LangElement = Renvilia.PHP.Syntax.Ast.LangElement;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Represents an AST Node.
    /// </summary>
    public abstract class BaseAstNode : BaseNode, INodeWithElement, INodeWithSeeAlso
    {
        /// <summary>
        /// Gets the AST element.
        /// </summary>
        public abstract LangElement Element { get; }

        /// <summary>
        /// Gets the scope associated with this node.
        /// </summary>
        public new BaseAstNode Scope { get => (BaseAstNode)base.Scope; }

        /// <summary>
        /// PHPDoc block if available.
        /// </summary>
        public virtual IDocBlock? PHPDocBlock => Element.GetPHPDoc();

        /// <summary>
        /// Gets corresponding <see cref="Span"/> of this <see cref="BaseAstNode"/>.
        /// </summary>
        public virtual Span Span => (Element != null) ? Element.Span : Span.Invalid;

        /// <summary>
        /// Gets the node span, if the node has any.
        /// </summary>
        public override INodeSpan NodeSpan => NodeSpanFactory.CreateSpanRef(GlobalCode, Span);

        /// <summary>
        /// Gets the <see cref="GlobalCode"/> for this node.
        /// </summary>
        public GlobalCode GlobalCode => ((GlobalCodeNode)this.GetRoot()).Ast;

        /// <summary>
        /// Gets the <see cref="IProjectContainer"/> for this node.
        /// </summary>
        public IProjectContainer Project { get => GlobalCode.GetProject(); }

        /// <summary>
        /// Gets associated file name.
        /// </summary>
        public string FileName { get => GlobalCode.ContainingSourceUnit.FilePath; }

        /// <summary>
        /// URL of the main PHP documentation page, if any.
        /// </summary>
        public override string? F1HelpUrl
        {
            // The first @link tag wins; later ones are never consulted, and any failure along the
            // way yields null rather than a partial URL.
            get
            {
                // obtain first @link tag URI:
                if (PHPDocBlock is { } phpdoc)
                {
                    if (phpdoc.GetElementOfType<LinkTag>() is { Text: { } url })
                    {
                        // Trimming first matters: a leading space would otherwise make IndexOf
                        // return 0, which the check below treats as no suffix.
                        url = url.Trim();

                        // remove any suffix (" description")
                        var space = url.IndexOf(' ');
                        if (space > 0)
                        {
                            url = url.Remove(space);
                        }

                        // Relative or malformed links are dropped here, so callers only ever
                        // receive an absolute URI or null.
                        if (System.Uri.TryCreate(url, UriKind.Absolute, out var uri))
                        {
                            return uri.AbsoluteUri;
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseAstNode"/> class.
        /// </summary>
        /// <param name="scope">The scope.</param>
        protected BaseAstNode(BaseAstNode scope) : base(scope)
        {
        }

        /// <summary>
        /// Rewrites each type name in a PHPDoc type list for display, keeping names that must not
        /// be resolved against the current namespace.
        /// </summary>
        internal string TranslatePHPDocTypeNames(string typeNames)
        {
            if (string.IsNullOrEmpty(typeNames))
            {
                return null;
            }

            return TypeNameReduce.Reduce(typeNames, (tname, selfObj) => {

                var self = (BaseAstNode)selfObj;

                // An empty segment, as from a stray separator, maps to an empty string instead of
                // being resolved.
                if (string.IsNullOrEmpty(tname)) { return string.Empty; }

                // T \T
                if (tname[0] == '\\')
                {
                    // A leading backslash marks a fully qualified name, so only the backslash is
                    // removed: "\Foo\Bar" becomes "Foo\Bar".
                    return tname.Substring(1);
                }

                if (PHPDoc.IsKnownType(tname)) { return tname; }

                if (tname.IndexOf('\\') < 0)
                {
                    // <self>
                    if (Renvilia.PHP.Syntax.Name.SelfClassName.Equals(tname))
                    {
                        // Traits and anonymous classes have no usable name of their own, so "self"
                        // stays literal for them.
                        if (self.Scope.GetTypeScope() is { IsTrait: false, IsAnonymous: false } tself)
                        {
                            return tself.Name;
                        }

                        return tname;
                    }

                    // static / parent are handled without recognizing the context instance
                    if (Renvilia.PHP.Syntax.Name.StaticClassName.Equals(tname) || Renvilia.PHP.Syntax.Name.ParentClassName.Equals(tname)) { return tname; }

                    // template type => keep name as is
                    for (var scope = self; scope != null; scope = scope.Scope)
                    {
                        // Walking outward through every enclosing scope lets a template parameter
                        // declared on a class still match inside its members.
                        if (scope is ITableWithTypeArguments t && t.TypeArguments.TryFind(new Name(tname), out _))
                        {
                            return tname;
                        }
                    }

                    if (TemplateTypeHelpers.TryGetTemplateVar(self.Element, new Name(tname), out _))
                    {
                        return tname;
                    }
                }

                var c = self.Element?.GetNamingContext();
                // Without a naming context there are no aliases or namespace to apply, so the name
                // is returned untouched.
                if (NameHelpers.IsEmpty(c))
                {
                    return tname;
                }

                // creates unresolved qualified name from tname 
                var qname = NameUtils.MakeQualifiedName(tname, false);

                // translate alias for unresolved qualified name
                qname = QualifiedName.TranslateAlias(qname, AliasKind.Type, c.Aliases, c.CurrentNamespace);

                // Runs only for names that are not template parameters, not self/static/parent and
                // not known types, after aliases and the current namespace have been applied.
                return qname.ToString();

            }, this, false, true);
        }

        /// <summary>
        /// Gets the text of the first <c>@see</c> tag, if any.
        /// </summary>
        string INodeWithSeeAlso.SeeAlso => Element.GetPHPDoc()?.GetElementOfType<SeeTag>()?.Text;

        /// <inheritdoc />
        public override bool TryGetSummary(out string summary)
        {
            // The assignment runs before the test, so summary is set even when the result is
            // false.
            return !string.IsNullOrEmpty(summary = PHPDocBlock.GetSummary());
        }

        /// <summary>
        /// Checks whether the element is marked as deprecated and parses the deprecation version and message.
        /// </summary>
        protected TargetPlatformResult CheckTargetPlatform(ref PhpEnvironmentId currentEnvironment, out System.Version version, out string message)
        {
            // Both outputs are reset first so every return path leaves them defined.
            version = null;
            message = null;

            if (SemanticUtils.IsDeprecated(Element, out var deprecation))
            {
                if (!string.IsNullOrEmpty(deprecation))
                {
                    // "<version> <message>"
                    var separator = deprecation.IndexOfAny(new[] { ' ', '\t', '\n', '\r', '-', ':' });
                    // A separator at index 0 cannot follow a version, so that case falls through
                    // to parsing the whole text.
                    if (separator > 0 && System.Version.TryParse(deprecation.Remove(separator), out version))
                    {
                        message = deprecation.Substring(separator + 1).Trim();
                    }
                    else if (System.Version.TryParse(deprecation, out version))
                    {
                        message = null;
                    }
                    else
                    {
                        // Text that does not start with a parseable version is kept whole as the
                        // message, with no version.
                        message = deprecation;
                    }
                }

                // A deprecation tag with empty text still reports Deprecated, just with no version
                // and no message.
                return TargetPlatformResult.Deprecated;
            }

            return TargetPlatformResult.Supported;
        }
    }
}
