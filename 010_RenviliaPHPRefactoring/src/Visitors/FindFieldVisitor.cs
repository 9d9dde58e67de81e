/*
 * Collects references to searched fields and properties across PHP files. The visitor checks
 * static and instance accesses, field and property declarations, promoted constructor parameters
 * and their plain uses, member-name string literals, @property and @param doc tags, and
 * object-shape keys in PHPDoc type names. Each name is first tested against the search context,
 * which returns a scope that TypeNameMatches uses to judge the owning type. PHPDoc type names are
 * parsed with this visitor as the factory. Only its Object callback records anything, and it reads
 * the doc block that VisitPHPDocBlock stores for the length of the parse.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Text;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Ast.DocBlock;

namespace Renvilia.PHP.Refactoring.Visitors
{
    internal sealed class FindFieldVisitor : FindReferenceVisitor, ITypeNameFactory<int, Span>
    {
        /// <summary>A field type reference (declaration) keeps its '$'; an instance access (->name) has none, a static one (::$name) has it.</summary>
        NodeReference AddReference(Span span, ILangElement element, TypeNameMatch match, bool flagFieldType = false, bool flagIsInstance = false, string identifier = null)
            => AddReference(span, element, match, flagFieldType, hasDollarPrefix: flagFieldType || !flagIsInstance, name: identifier);

        /// <summary>
        /// Holds the names being searched for. Each lookup also yields the scope that the type
        /// check needs, so a name match alone never adds a reference.
        /// </summary>
        private readonly FindMemberSearchContext<VariableName> _searchContext;

        /// <summary>
        /// Wraps the raw text as a VariableName so that string literals and doc-shape keys are
        /// compared the same way as AST names.
        /// </summary>
        private bool IsMatch(string name, out MemberSearchContext.MemberScope scope) => IsMatch(new VariableName(name), out scope);
        private bool IsMatch(VariableName name, out MemberSearchContext.MemberScope scope) => _searchContext.Contains(name, out scope);

        public FindFieldVisitor(FindMemberSearchContext<VariableName> searchContext, ITypeProvider types, IReferenceCollection collection = null) : base(types, collection)
        {
            _searchContext = searchContext;
        }

        /// <summary>
        /// Narrows the search to the single field described by node. The context is built through
        /// MemberSearchContext.SingleField from that node and the type provider.
        /// </summary>
        public FindFieldVisitor(INodeInfo node, ITypeProvider types, IReferenceCollection collection = null) : this(MemberSearchContext.SingleField(node, types), types, collection)
        {
            Contract.ThrowIfNull(node);
        }

        /// <summary>
        /// Runs one visitor over each file in order. All matches go into the visitor's own
        /// collection, which is then returned as a list.
        /// </summary>
        public static IReadOnlyList<NodeReference> FindReferences(IEnumerable<IFileInfo> files, ITypeProvider types, INodeInfo node)
        {
            var visitor = new FindFieldVisitor(node, types);

            files.ForEach(visitor.VisitFileInfo);

            return visitor.AsList();
        }

        /// <summary>
        /// Handles a static access such as Foo::$bar. Both the property name and the resolved
        /// target class must match before the name span is recorded.
        /// </summary>
        public override void VisitDirectStFldUse(DirectStFldUse x)
        {
            if (IsMatch(x.PropertyName, out var scope) &&
                TypeNameMatches(scope, ToFullName(x.TargetType)) is var match && match != TypeNameMatch.None)
            {
                AddReference(x.NameSpan, x, match, identifier: x.PropertyName.Value);
            }

            base.VisitDirectStFldUse(x);
        }

        /// <summary>
        /// Handles two cases. With IsMemberOf set, the access is $obj-&gt;name and the object's
        /// type is checked. Without it, a bare $name inside a method is counted only when that
        /// method has a promoted constructor parameter of the same name. That parameter's
        /// visibility then decides whether the match is treated as private.
        /// </summary>
        public override void VisitDirectVarUse(DirectVarUse x)
        {
            if (IsMatch(x.VarName, out var scope))
            {
                if (x.IsMemberOf != null &&
                    TypeNameMatches(scope, ToFullName(x.IsMemberOf)) is var match && match != TypeNameMatch.None)
                {
                    AddReference(x.NameSpan, x, match, flagIsInstance: true, identifier: x.VarName.Value);
                }
                else if (x.IsMemberOf == null && TypeContext != null &&
                         LocalsScope is INamedFunctionDeclaration func &&
                         func.IndexOfConstructorProperty(x.VarName) is var propertyIndex && propertyIndex >= 0 &&
                         func.Signature.FormalParams[propertyIndex] is var param &&
                         TypeNameMatches(scope, new[] { TypeContext.FullTypeName() }, null, param.ConstructorPropertyFlags.Visibility() == PhpMemberAttributes.Private) is var propertyMatch && propertyMatch != TypeNameMatch.None)
                {
                    AddReference(x.NameSpan, x, propertyMatch, identifier: x.VarName.Value);
                }
            }

            base.VisitDirectVarUse(x);
        }

        /// <summary>
        /// The containing element is cast to FieldDeclList to read the shared modifiers of the
        /// declaration list. Private fields are flagged so TypeNameMatches can restrict them to the
        /// declaring type.
        /// </summary>
        public override void VisitFieldDecl(FieldDecl x)
        {
            if (IsMatch(x.Name, out var scope) &&
                TypeNameMatches(scope, ToFullName(TypeContext.FullTypeName()), null, ((FieldDeclList)x.ContainingElement).Modifiers.Visibility() == PhpMemberAttributes.Private) is var match && match != TypeNameMatch.None)
            {
                AddReference(x.NameSpan, x, match, flagFieldType: true, flagIsInstance: true, identifier: x.Name.Value);
            }

            base.VisitFieldDecl(x);
        }

        /// <summary>
        /// Works like VisitFieldDecl, but the modifiers sit on the property itself. The reference
        /// span is the name span only.
        /// </summary>
        public override void VisitPropertyDecl(PropertyDecl x)
        {
            if (IsMatch(x.Name, out var scope) &&
                TypeNameMatches(scope, ToFullName(TypeContext.FullTypeName()), null, x.Modifiers.Visibility() == PhpMemberAttributes.Private) is var match && match != TypeNameMatch.None)
            {
                AddReference(x.Name.Span, x, match, flagFieldType: true, flagIsInstance: true, identifier: x.Name.Name.Value);
            }

            base.VisitPropertyDecl(x);
        }

        public override void VisitFormalParam(FormalParam x)
        {
            if (x.IsConstructorProperty)
            {
                if (IsMatch(x.Name, out var scope) &&
                    TypeNameMatches(scope, ToFullName(TypeContext.FullTypeName()), null, x.ConstructorPropertyFlags.Visibility() == PhpMemberAttributes.Private) is var match && match != TypeNameMatch.None)
                {
                    AddReference(x.Name.Span, x, match, flagFieldType: true, flagIsInstance: true, identifier: x.Name.Name.Value);
                    FindParamTag(x.LookupContainingElement<INamedFunctionDeclaration>()?.GetPHPDoc(), x.Name.Name, match);
                }

                // Children are visited here, inside the constructor-property branch.
                base.VisitFormalParam(x);
            }
        }

        /// <summary>
        /// A string naming the member is counted only when the symbol resolution puts it in a type
        /// context. For example, a kind of Type passes the mask test, while Type|Array leaves the
        /// Array bit set, so the result is not equal to Type and the string is skipped.
        /// </summary>
        public override void VisitStringLiteral(StringLiteral x)
        {
            if (IsMatch(x.Value, out var scope) &&
                TryResolveSymbol(x, out var kind, out var element, NodeKind.Type | NodeKind.Array | NodeKind.Attribute | NodeKind.ClassConst) &&
                (kind & (NodeKind.Type | NodeKind.Array) & ~NodeKind.Const) == NodeKind.Type &&
                TypeNameMatches(scope, ToFullName(element)) is var match && match != TypeNameMatch.None)
            {
                AddReference(x.Span, x, match, identifier: x.Value);
            }

            base.VisitStringLiteral(x);
        }

        private void FindParamTag(IDocBlock docblock, VariableName paramName, TypeNameMatch match)
        {
            if (docblock is null || string.IsNullOrEmpty(paramName.Value) || paramName.IsThisVariableName)
                return;

            foreach (var paramTag in docblock.OfType<ParamTag>())
            {
                if (paramTag.Variable == paramName)
                {
                    AddReference(paramTag.VariableNameSpan, docblock, match, identifier: paramName.Value);
                }
            }
        }

        public override void VisitTypeDecl(TypeDecl x)
        {
            if (x.PHPDoc is IDocBlock docblock)
            {
                foreach (var property in docblock.OfType<PropertyTag>())
                {
                    if (property.Variable.HasValue &&
                        IsMatch(property.Variable, out var scope) &&
                        TypeNameMatches(scope, x.FullTypeName()) is var match && match != TypeNameMatch.None)
                    {
                        AddReference(property.VariableNameSpan, docblock, match, flagFieldType: true, flagIsInstance: true, identifier: property.Variable.Name.Value);
                    }
                }
            }

            base.VisitTypeDecl(x);
        }

        /// <summary>
        /// Stores the block before parsing so that the Object callback can attach its references to
        /// it. The block is cleared afterwards so that later parses outside a doc block see null.
        /// </summary>
        public override void VisitPHPDocBlock(IDocBlock x)
        {
            if (x is null)
                return;

            _current_phpdoc_scope = x;

            foreach (var item in x)
            {
                if (item is TypeVarDescTag typeVarDescTag)
                {
                    // The tag's type-name span is passed as the factory argument. The Object
                    // callback receives it as offset and uses it to turn item spans, which are
                    // relative to the type text, into absolute positions.
                    TypeNameParser.Parse(typeVarDescTag.TypeName.AsSpan(), this, typeVarDescTag.TypeNameSpan, out _);
                }
                else if (item is TraceTag traceTag && traceTag.Expression is not null)
                {
                    // The trace expression is given the doc block as its parent before it is
                    // visited, so references found inside it have a containing element.
                    traceTag.Expression.ContainingElement = x;
                    VisitElement(traceTag.Expression);
                }
            }

            _current_phpdoc_scope = null;
        }

        #region ITypeNameFactory

        /// <summary>
        /// Set only during VisitPHPDocBlock. It becomes the element recorded for object-shape keys.
        /// </summary>
        private ILangElement _current_phpdoc_scope;

        /// <summary>
        /// The int results are placeholders. This factory is used only for the side effects of
        /// Object, so every other callback just returns 0.
        /// </summary>
        int ITypeNameFactory<int, Span>.Type(Span offset, Span identifier_span, ReadOnlySpan<char> identifier, int[] arguments)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Callable(Span arg, Span span, ReadOnlySpan<char> identifier, NameElementPair<int>[] arguments, int returns)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Array(Span arg, Span span, int element)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.StructuredArray(Span arg, Span span, NameElementPair<int>[] items)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Object(Span offset, Span span, NameElementPair<int>[] items)
        {
            // Object shapes are searched only when the search targets members of the generic
            // object type or stdClass. A shape cannot be tied to a declared class.
            if (items != null && items.Length != 0 && (_searchContext.ContainsMemberOf(QualifiedName.Object) || _searchContext.ContainsMemberOf(Renvilia.PHP.ControlFlow.NameUtils.SpecialNames.stdClass)))
            {
                for (int i = 0; i < items.Length; i++)
                {
                    var item = items[i];
                    if (!item.nameSpan.IsValid || string.IsNullOrEmpty(item.name))
                        continue;

                    var name = item.name.AsSpan().Trim();
                    if (name.IsEmpty)
                        continue;

                    // Makes the key span absolute. With offset.Start 100 and an item nameSpan
                    // starting at 7 with length 4, keySpan starts at 107 with length 4.
                    var keySpan = new Span(offset.Start + item.nameSpan.Start, item.nameSpan.Length);
                    var varType = false;
                    // A key written as $foo is compared as foo. The span is sliced by one as well,
                    // so only the bare name is recorded.
                    if (name[0] == '$')
                    {
                        varType = true;
                        name = name.Slice(1);
                        keySpan = keySpan.Slice(1);
                    }

                    if (name.Length != 0 && IsMatch(name.ToString(), out var scope))
                    {
                        // The match is recorded as Possible because the shape's owning type is
                        // unknown.
                        AddReference(keySpan, _current_phpdoc_scope, TypeNameMatch.Possible, flagFieldType: true, flagIsInstance: varType, identifier: name.ToString());
                    }
                }
            }

            return 0;
        }

        int ITypeNameFactory<int, Span>.Nullable(Span arg, Span span, int element)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Negation(Span arg, Span span, int element)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Union(Span arg, int left, int right)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Intersection(Span arg, int left, int right)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Enclosed(Span arg, Span span, int element, bool isInParentheses)
        {
            return 0;
        }

        /// <summary>
        /// Returns null so that no condition is ever decided here.
        /// </summary>
        bool? ITypeNameFactory<int, Span>.EvaluateCondition(Span arg, ConditionOperation<int> operation)
        {
            return null;
        }

        int ITypeNameFactory<int, Span>.ConditionalReturn(Span offset, Span span, ConditionOperation<int> operation, bool? conditionResult, int @true, int @false)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Literal(Span arg, Span span, ReadOnlySpan<char> value)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.TemplateType(Span arg, Span span, int type, int ancestor, ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan)
        {
            return 0;
        }

        #endregion
    }
}
