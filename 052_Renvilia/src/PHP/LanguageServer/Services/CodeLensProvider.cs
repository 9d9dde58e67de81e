/*
 * Produces code lenses for PHP declarations and fills in their commands later. CollectCodeLens
 * walks the parsed source unit and yields lenses for declared functions, named types and some type
 * members. Each lens stores its command kind, node kind, element name and containing type in its
 * data. Base-implementation lenses are the one kind that gets a command straight away, after their
 * count is resolved synchronously. ResolveCodeLensAsync later fills any missing command by mapping
 * the stored command kind to a peek command, counting matches and turning the count into a title,
 * so the data written at collection time is all that resolution has to work with.
 */
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.LanguageServer.Commands;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.LanguageServer.Services
{
    sealed class CodeLensProvider : ICodeLensProvider<CodeLens>
    {
        /// <summary>
        /// Lenses are offered only while the product reports the CodeLens feature as active.
        /// </summary>
        public bool IsEnabled => Product.IsActive(VsCodeFeatures.CodeLens);

        public IEnumerable<CodeLens> CollectCodeLens(IWorkspaceHost host, IFileInfo finfo, CancellationToken cancellation)
        {
            // Because this method is an iterator, the null check and every other step run only
            // when enumeration starts, not when the method is called.
            if (finfo == null) throw new ArgumentNullException(nameof(finfo));
            // Files whose project is not an IProjectContainer yield nothing.
            if ((finfo.Project as IProjectContainer) == null)
                yield break;    // client side content type if not .php extension

            // get unit
            var unit = SpanUtils.GetSourceUnit(finfo);
            // A unit with no code or no syntax tree yields no lenses.
            if (unit.Code == null || unit.Ast == null)
                yield break; // nothing to do

            // The lens range is the source line that contains span.Start. The command is left
            // null, so the data must carry everything ResolveCodeLensAsync needs to rebuild the
            // node and count its matches.
            CodeLens CreateCodeLens(Span span, CodeLens.CodeLensCommand cmd, NodeKind kind, string elem, string containingType = null)
                => new CodeLens()
                {
                    range = SpanUtils.GetLineRangeInSource(unit, span.Start),
                    data = new CodeLens.Data()
                    {
                        uri = finfo.FileName,
                        codeLensCmd = cmd,
                        nodeKind = kind,
                        elementName = elem,
                        containingType = containingType,
                    },
                };

            // declared functions
            foreach (var fn in unit.Ast.GetDeclaredFunctions())
            {
                // Functions get only a references lens, keyed by their qualified name and with no
                // containing type.
                yield return CreateCodeLens(fn.HeadingSpan, CodeLens.CodeLensCommand.References, NodeKind.TLANG_RESERVED_NODE_ID_FUNC, NameHelpers.GetQualifiedName(fn).ToString());
            }

            // declared types
            foreach (var type in unit.Ast.GetDeclaredTypes())
            {
                // Cancellation is checked once per declared type, so once a type starts, its
                // member lenses, including any blocking base-implementation counts, are produced
                // before the next check.
                cancellation.ThrowIfCancellationRequested();

                // Only NamedTypeDecl gets lenses; other declared type nodes are skipped.
                if (type is NamedTypeDecl named)
                {
                    var qname = named.QualifiedName.ToString();

                    // - type references
                    yield return CreateCodeLens(named.HeadingSpan, CodeLens.CodeLensCommand.References, NodeKind.TLANG_RESERVED_NODE_ID_CLASS, qname);

                    // A trait gets a trait-uses lens instead of an implementations lens. A type
                    // flagged Final or Enum gets neither, since no class can extend it.
                    if (named.MemberAttributes.HasFlag(PhpMemberAttributes.Trait))
                    {
                        // - trait uses
                        yield return CreateCodeLens(named.HeadingSpan, CodeLens.CodeLensCommand.TraitUses, NodeKind.TLANG_RESERVED_NODE_ID_CLASS, qname);
                    }
                    else if ((named.MemberAttributes & (PhpMemberAttributes.Final | PhpMemberAttributes.Enum)) == 0)
                    {
                        // - implementations
                        yield return CreateCodeLens(named.HeadingSpan, CodeLens.CodeLensCommand.Implementations, NodeKind.TLANG_RESERVED_NODE_ID_CLASS, qname);
                    }

                    //
                    foreach (var member in named.Members)
                    {
                        // - method references
                        // - overrides
                        if (member is MethodDecl method)
                        {
                            // Static methods use the static-method node kind for references. The
                            // implementations and base-implementation lenses always use the
                            // instance method kind.
                            yield return CreateCodeLens(method.HeadingSpan, CodeLens.CodeLensCommand.References, method.Modifiers.HasFlag(PhpMemberAttributes.Static) ? NodeKind.TLANG_RESERVED_NODE_ID_STATIC_METHOD : NodeKind.TLANG_RESERVED_NODE_ID_METHOD, method.Name.Name.Value, qname);
                            // An overrides lens is added only when the type is not final and the
                            // method is neither static nor final. For example, a plain public
                            // method in a final class gets only its references lens.
                            if (named.MemberAttributes.HasFlag(PhpMemberAttributes.Final) == false && (method.Modifiers & (PhpMemberAttributes.Static | PhpMemberAttributes.Final)) == 0)
                            {
                                yield return CreateCodeLens(method.HeadingSpan, CodeLens.CodeLensCommand.Implementations, NodeKind.TLANG_RESERVED_NODE_ID_METHOD, method.Name.Name.Value, qname);
                            }

                            // Base implementations are looked up only for a class with a base
                            // class, and only for methods that are not static, private or
                            // abstract.
                            if (named.BaseClass != null && (method.Modifiers & (PhpMemberAttributes.Static | PhpMemberAttributes.Private | PhpMemberAttributes.Abstract)) == 0)
                            {
                                // - display prototype command if there's anything that needs to be overriden
                                var node = NodeInfo.Create(finfo, method.Name.Name.Value, new[] { named.QualifiedName }, NodeKind.TLANG_RESERVED_NODE_ID_METHOD);
                                var cmdFactory = PeekBaseImplementationCommand.Instance;
                                // .Result blocks the enumeration until the count is known. This
                                // count is taken over the file's own project container, while
                                // resolution later counts over host.RootProject.
                                var count = cmdFactory.ResolveCountAsync(host, finfo.Project as IProjectContainer, node, cancellation).Result;
                                // With no base implementation the lens is left out entirely. When
                                // it is kept, its command is already set here, so
                                // ResolveCodeLensAsync passes it through unchanged.
                                if (count > 0)
                                {
                                    var codeLens = CreateCodeLens(method.HeadingSpan, CodeLens.CodeLensCommand.BaseImplementation, NodeKind.TLANG_RESERVED_NODE_ID_METHOD, method.Name.Name.Value, qname);
                                    codeLens.command = cmdFactory.CreateCommand(host, s_GetTitle_BaseImpl(count), codeLens.data.uri, codeLens.range.Start, codeLens.data.elementName, qname, codeLens.data.nodeKind);
                                    yield return codeLens;
                                }
                            }
                        }
                        else if (member is FieldDeclList fieldList && fieldList.Fields != null && fieldList.Fields.Count == 1)
                        {
                            // single field decl
                            yield return CreateCodeLens(fieldList.Span, CodeLens.CodeLensCommand.References, NodeKind.TLANG_RESERVED_NODE_ID_FIELD, fieldList.Fields[0].Name.Value, qname);
                        }
                        else if (member is PropertyDecl propDecl)
                        {
                            // property accessor
                            yield return CreateCodeLens(propDecl.Span, CodeLens.CodeLensCommand.References, NodeKind.TLANG_RESERVED_NODE_ID_FIELD, propDecl.Name.Name.Value, qname);
                        }
                        else if (member is ConstDeclList constDecl && constDecl.Constants != null && constDecl.Constants.Count == 1)
                        {
                            // const
                            yield return CreateCodeLens(constDecl.Span, CodeLens.CodeLensCommand.References, NodeKind.TLANG_RESERVED_NODE_ID_CLASS_CONST, constDecl.Constants[0].Name.Value, qname);
                        }
                        else if (member is EnumCaseDecl enumCase)
                        {
                            // - enum cases
                            yield return CreateCodeLens(enumCase.Span, CodeLens.CodeLensCommand.References, NodeKind.TLANG_RESERVED_NODE_ID_CLASS_CONST, enumCase.Name.Name.Value, qname);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The command is filled only when it is missing and data is present. If resolution yields
        /// no command, the lens is returned with command still null.
        /// </summary>
        public async ValueTask<CodeLens> ResolveCodeLensAsync(IWorkspaceHost host, CodeLens codeLens, CancellationToken cancellation)
        {
            if (codeLens.command == null && codeLens.data != null)
            {
                codeLens.command = await ResolveCommandAsync(host, codeLens.range.Start, codeLens.data, cancellation);
            }

            return codeLens;
        }

        /// <summary>
        /// A count of exactly 1 uses the singular resource. Every other count, including 0, formats
        /// the plural resource with count.GetNumeral(); for 3, for example, reference_n is
        /// formatted with the numeral for 3.
        /// </summary>
        private static readonly Func<int, string> s_GetTitle_References = (count) => count == 1 ? Resources.Resources.reference_1 : string.Format(Resources.Resources.reference_n, count.GetNumeral());
        private static readonly Func<int, string> s_GetTitle_Uses = (count) => count == 1 ? Resources.Resources.use_1 : string.Format(Resources.Resources.use_n, count.GetNumeral());
        private static readonly Func<int, string> s_GetTitle_Impls = (count) => count == 1 ? Resources.Resources.implementation_1 : string.Format(Resources.Resources.implementation_n, count.GetNumeral());
        private static readonly Func<int, string> s_GetTitle_Overrides = (count) => count == 1 ? Resources.Resources.override_1 : string.Format(Resources.Resources.override_n, count.GetNumeral());
        /// <summary>
        /// The count matters only for the zero case, which yields "-"; any positive count yields
        /// the same prototype title.
        /// </summary>
        private static readonly Func<int, string> s_GetTitle_BaseImpl = (count) => count == 0 ? "-" : Resources.Resources.prototype;

        /// <summary>
        /// Maps the stored command kind to its peek command factory and title function. An unknown
        /// kind returns default, which completes with a null command.
        /// </summary>
        ValueTask<Command> ResolveCommandAsync(IWorkspaceHost host, Position position, CodeLens.Data data, CancellationToken cancellation)
        {
            switch (data.codeLensCmd)
            {
                case CodeLens.CodeLensCommand.References:
                    return CreateCommandAsync(host, position, data, PeekReferencesCommand.Instance, s_GetTitle_References, cancellation);
                case CodeLens.CodeLensCommand.BaseImplementation:
                    return CreateCommandAsync(host, position, data, PeekBaseImplementationCommand.Instance, s_GetTitle_BaseImpl, cancellation);
                case CodeLens.CodeLensCommand.Implementations:
                    // Implementations lenses read "overrides" on methods and "implementations" on
                    // types, matching the node kind that CollectCodeLens stored.
                    return CreateCommandAsync(host, position, data, PeekImplementationsCommand.Instance, (data.nodeKind == NodeKind.TLANG_RESERVED_NODE_ID_METHOD) ? s_GetTitle_Overrides : s_GetTitle_Impls, cancellation);
                case CodeLens.CodeLensCommand.TraitUses:
                    return CreateCommandAsync(host, position, data, PeekTraitUsesCommand.Instance, s_GetTitle_Uses, cancellation);
            }

            return default;
        }

        async ValueTask<Command> CreateCommandAsync(IWorkspaceHost host, Position position, CodeLens.Data data, PeekCodeLensNodesCommand commandFactory, Func<int, string> fnTitle, CancellationToken cancellation)
        {
            // The node is rebuilt from the stored data against the project container resolved from
            // the file URI. If no node or file can be built, the lens gets no command.
            var node = NodeInfo.Create(host.ResolveProjectContainer(data.uri), data);
            if (node != null && node.File != null)
            {
                // Counting uses host.RootProject rather than the container that was used to
                // rebuild the node.
                var count = await commandFactory.ResolveCountAsync(host, host.RootProject, node, cancellation);
                string title = fnTitle(count);
                // The command is built from the stored data together with the lens start position,
                // so that it targets the same element that collection found.
                return commandFactory.CreateCommand(host, title, data.uri, position, data.elementName, data.containingType, data.nodeKind);
            }
            else
            {
                return default;
            }
        }
    }
}
