/*
 * Builds code actions that add an override of an inherited field or method to a PHP class.
 * EnumeratePrototypes walks the class's base types from the project's class reference graph and
 * yields their fields and methods. ResolveMemberOverrideAction turns each one into a ready-made
 * text insertion placed just before the end of the class body. ResolveMethodOverrideActions chains
 * the two and drops prototypes that yield no action. Each action holds its replacement from
 * construction, so applying it needs no further analysis.
 */
using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using TypeHelpers = Renvilia.PHP.ControlFlow.TypeRef.Helpers.TypeHelpers;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    public class ImplementMemberOverrideAction: ICodeAction
    {
        #region IRefactoring

        public TextReplacement Replacement { get; }

        public TypeDecl ContainingType { get; }

        public ITableTypeMember Prototype { get; }

        public string Header { get; }

        /// <summary>
        /// A "$" marks variable members, giving titles such as "Implement Base::$count" for a
        /// property and "Implement Base::run" for a method.
        /// </summary>
        public string Title => $"Implement {Prototype.MemberOf.Name}::{(Prototype is ITableVar ? "$" : "")}{Prototype.MemberName.Value}";
        public CodeActionInfo Info => KnownCodeActions.ImplementMethodOverride;

        /// <summary>
        /// The action is offered only on the class heading, not inside the body.
        /// </summary>
        public Span AppliableSpan => ContainingType.HeadingSpan;

        public TextReplacement Apply(TokensBuffer tokens, int position)
        {
            // The replacement was computed when the action was created, so the buffer and position
            // are not consulted.
            return Replacement;
        }

        public bool IsAppliable(TokensBuffer tokens, int position) => true;

        #endregion

        private ImplementMemberOverrideAction(TypeDecl containingType, ITableTypeMember prototype, TextReplacement replacement, string header)
        {
            ContainingType = containingType;
            Prototype = prototype;
            Replacement = replacement;
            Header = header;
        }

        /// <summary>
        /// Yields members lazily, fields first and then methods. Within each pass a name is yielded
        /// at most once, so the first base type in graph order that declares it wins.
        /// </summary>
        private static IEnumerable<ITableTypeMember> EnumeratePrototypes(TypeNode self, NodeKind mask = NodeKind.PropertyVarLikeConstructUse | NodeKind.FieldConstructUse | NodeKind.Method)
        {
            var graph = self.Project.GetClassRefGraph();
            var typeref = graph[self];
            // Holds every base type to scan; merged types contribute each of their alternatives.
            var alltypes = new List<ITableType>(capacity: 1);

            foreach(var basetype in graph.GetBaseTypes(typeref)) 
            {
                if (ReferenceEquals(basetype, null))
                    continue;

                // A merged class stands for several declarations of one type, so all of them are
                // scanned.
                if (ControlFlow.Analysis.Tables.MergedTableNode<ControlFlow.Analysis.Tables.MergedClass, ITableType>.IsMerged(basetype.TypeInfo, out var merged))
                    alltypes.AddRange(merged);
                else
                    alltypes.Add(basetype.TypeInfo);

                // Collection stops once 128 types are gathered. The check runs after a whole
                // merged set is added, so the list can end above 128.
                if (alltypes.Count >= 128)
                {
                    break;
                }
            }

            // Fields are produced only when the mask has both the property-like and the field
            // bits.
            if ((mask & (NodeKind.PropertyVarLikeConstructUse| NodeKind.FieldConstructUse)) == (NodeKind.PropertyVarLikeConstructUse | NodeKind.FieldConstructUse))
            {
                var seennames = new HashSet<Name>();

                for (int i = 0; i < alltypes.Count; i++)
                {
                    var basetypeInfo = alltypes[i];
                    // Types that do not expose members through ITypeNodeEx are skipped.
                    if (basetypeInfo is not ITypeNodeEx info)
                        continue;

                    // The name is recorded before the self-check. If the class's own type appears
                    // in the list, its member names therefore still block same-named members of
                    // later types.
                    foreach (var prop in info.GetFields())
                    {
                        // remember seen props and do not see again
                        if (!seennames.Add(prop.MemberName))
                            continue;

                        // do not pick ourselves
                        if (info.QualifiedName.Equals(typeref.QualifiedName))
                            continue;

                        yield return prop;
                    }
                }
            }

            // Methods need both the property-like and the method bits. The default mask sets all
            // three kinds.
            if ((mask & (NodeKind.PropertyVarLikeConstructUse | NodeKind.Method)) == (NodeKind.PropertyVarLikeConstructUse | NodeKind.Method))
            {
                var seennames = new HashSet<Name>();

                for (int i = 0; i < alltypes.Count; i++)
                {
                    var basetypeInfo = alltypes[i];
                    if (basetypeInfo is not ITypeNodeEx info)
                        continue;

                    foreach (var prop in info.GetMethods())
                    {
                        // remember seen props and do not see again
                        if (!seennames.Add(prop.MemberName))
                            continue;

                        // do not pick ourselves
                        if (info.QualifiedName.Equals(typeref.QualifiedName))
                            continue;

                        yield return prop;
                    }
                }
            }
        }

        /// <summary>
        /// Null results from prototypes that cannot be overridden or are of another kind are
        /// filtered out.
        /// </summary>
        public static IEnumerable<ImplementMemberOverrideAction> ResolveMethodOverrideActions(TypeNode /*!*/self, bool generatePhpDoc, string tabString = "    ")
        {
            return EnumeratePrototypes(self).Select(p => ResolveMemberOverrideAction(self, p, generatePhpDoc, tabString)).WhereNotNull();
        }

        public static ImplementMemberOverrideAction ResolveMemberOverrideAction(TypeNode self, ITableTypeMember prototype, bool generatePhpDoc, string tabString = "    ")
        {
            // Prototypes that IsOverrideable rejects produce no action.
            if (prototype.IsOverrideable() == false)
                return null;

            // The naming context lets type names in the generated header be written relative to
            // the class's own namespace and imports.
            var naming = NameUtils.GetNamingContext(self.TypeDecl);

            var text = ObjectPool.StringBuilderPool.Allocate();

            // The leading newline starts the new member on its own line after the existing body
            // text.
            text.AppendLine();

            if (generatePhpDoc)
            {
                text.AppendLine($"{tabString}/**");
                text.AppendLine($"{tabString} * @inheritDoc");
                text.AppendLine($"{tabString} */");
            }

            string headerstring;

            if (prototype is IMethodNode method)
            {
                // The declaration header keeps full type hints and default values. The abstract
                // modifier is masked out, so the override is concrete.
                headerstring = method.HeaderString(functionKeyword: true, TypeHintKind.All, TypeHintKind.All, showInitialValue: true, braceOptionalArgs: false, phpDocSyntax: false, modifiersMask: ~PhpMemberAttributes.Abstract, modifiersEnablePublicKeyword: true, containingClass: false, functionName: true, templateTypeArgs: false, splitParametersMaxLineLength: int.MaxValue, naming, TypeRefContext.QualifiedNameToStringType.Default);
                text.AppendLine($"{tabString}{headerstring} {{");           // {
                // Abstract prototypes get an empty body because there is no parent implementation
                // to call.
                if (prototype.MemberAttributes.IsAbstract() == false)
                {
                    var returntype = method.GetReturnType();
                    // "return " is emitted only for a known return type that is neither never nor
                    // void, and never for the constructor. For example, an int method gives
                    // "return parent::foo($a);", while a void one gives "parent::foo($a);".
                    var return_ = (returntype.HasValue && !TypeHelpers.IsNever(returntype) && !TypeHelpers.IsVoid(returntype) && prototype.MemberName != Name.SpecialMethodNames.Construct) ? "return " : null;
                    // The forwarding call is built from the header without type hints,
                    // modifiers or '&' markers, giving the call form "parent::name(...)".
                    text.AppendLine(tabString + tabString + return_ + "parent::" + method.HeaderString(functionKeyword: false, TypeHintKind.None, TypeHintKind.None, showInitialValue: false, braceOptionalArgs: false, phpDocSyntax: true, modifiersMask: PhpMemberAttributes.None, modifiersEnablePublicKeyword: false, containingClass: false, functionName: true, templateTypeArgs: false, splitParametersMaxLineLength: int.MaxValue, naming: null, TypeRefContext.QualifiedNameToStringType.Default).Replace("&", "") + ";");
                }
                text.AppendLine($"{tabString}}}");                          // }
            }
            else if (prototype is IFieldNode property)
            {
                // The header starts with the prototype's visibility, then " static" when the
                // member is static.
                headerstring = SyntaxFacts.VisibilityString(property.MemberAttributes);
                if (property.MemberAttributes.IsStatic())
                    headerstring += " static";

                // The declared type is copied when the prototype's declaration, hooked or plain,
                // has an explicit type.
                var propnode = (property as BaseAstNode)?.Element as PropertyDecl;
                // Falls back to the type on the field list that contains a plain FieldDecl.
                var type = propnode?.Type ?? (((property as BaseAstNode)?.Element as FieldDecl)?.ContainingElement as FieldDeclList)?.Type;
                if (type is not null)
                    headerstring += " " + type.ToShortString(naming: naming);

                headerstring += " $" + property.MemberName.Value + "";
                // The property is redeclared as a plain declaration; hooks without bodies are
                // allowed on abstract properties only.
                headerstring += ";";
                text.AppendLine($"{tabString}{headerstring}");
            }
            else
            {
                return null;
            }

            // The zero-length span at one before the body's end inserts the text ahead of the
            // body's last character. Header keeps the generated declaration line.
            return new ImplementMemberOverrideAction(
                self.TypeDecl,
                prototype,
                new TextReplacement
                {
                    Span = new Span(self.TypeDecl.BodySpan.End - 1, 0),
                    NewText = text.GetStringAndFree(),
                },
                headerstring);
        }
    }
}
