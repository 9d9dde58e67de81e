/*
 * Adds Livewire-specific members to a PHP class in the type model. CreateIfAppliable puts an
 * instance at the head of a linked chain of TypeNodeExtension objects joined through Next, but
 * only for classes whose declared base class is the Livewire component name. GetFields then checks
 * the component relationship again. It turns each public, non-static declared method that has the
 * Livewire Computed attribute into a field node with the method's name.
 */
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Common
{
    internal class TypeNodeLivewireComponentExtension : TypeNodeExtension
    {
        public override TypeNodeExtension Next { get; }
        private ITypeNode TypeNode { get; }
        private INodesCollection Tables { get; }
        private IEnumerable<IMethodNode> Methods { get => DeclaredMethods(TypeNode); }

        /// <summary>
        /// Returns only methods declared on the type itself. A concrete TypeNode gives its method
        /// declarations directly, and an ITypeNodeEx is queried with the DeclaredOnly filter and a
        /// pooled name set. Any other node yields an empty sequence.
        /// </summary>
        private static IEnumerable<IMethodNode> DeclaredMethods(ITypeNode node)
        {
            if (node is TypeNode t)
                return t.MethodsFromDecls;

            if (node is ITypeNodeEx ex)
                using (HashSetPool<QualifiedName>.Scoped(out var visited))
                    return ex.GetMethods(visited, TypeMemberFilter.DeclaredOnly);

            return EmptyArray<IMethodNode>.Instance;
        }

        static private QualifiedName s_LivewireComponent { get => LaravelFrameworkExtensions.s_Livewire_Component; }

        private TypeNodeLivewireComponentExtension(ITypeNode node, INodesCollection tables, TypeNodeExtension next)
        {
            Next = next;
            TypeNode = node;
            Tables = tables;
        }

        public static bool CreateIfAppliable(Ast.TypeNode node, ref TypeNodeExtension list) => CreateIfAppliable(node, node.Project.Tables, ref list);

        /// <summary>
        /// Only classes whose directly named base class equals the Livewire component get an
        /// extension; any other node returns false and leaves the list unchanged. On success the
        /// old head becomes Next of the new extension.
        /// </summary>
        public static bool CreateIfAppliable(ITypeNode node, INodesCollection tables, ref TypeNodeExtension list)
        {
            if (!node.IsClass)
                return false;

            if (!node.BaseClassName.QualifiedName.Equals(s_LivewireComponent))
                return false;

            list = new TypeNodeLivewireComponentExtension(node, tables, list);
            return true;
        }

        /// <summary>
        /// Unlike the creation check, this also accepts indirect subclasses by asking the project's
        /// class graph. That lookup needs tables, so with null tables only a direct base match
        /// counts.
        /// </summary>
        private bool IsLivewireComponent()
        {
            QualifiedName baseName = TypeNode.BaseClassName.QualifiedName;
            if (baseName == s_LivewireComponent)
                return true;

            if (Tables != null)
            {
                var graph = Renvilia.PHP.ControlFlow.TypeRef.Helpers.ClassRefGraph.Get(Tables);
                if (graph.IsSubclassOf(TypeNode.QualifiedName, s_LivewireComponent))
                    return true;
            }

            return false;
        }

        public override IEnumerable<IFieldNode> GetFields(TypeMemberFilter filter)
        {
            if ((filter & TypeMemberFilter.Fields) != 0 && IsLivewireComponent())
            {
                ValueList<IFieldNode> fields = default;

                foreach (var m in Methods)
                {
                    // A method qualifies only if it has none of these three flags. For example, a
                    // public static method marked Computed is skipped.
                    const PhpMemberAttributes none = PhpMemberAttributes.Private | PhpMemberAttributes.Protected | PhpMemberAttributes.Static;
                    if ((none & m.MemberAttributes) == 0)
                        if (m is INodeWithElement n && n.Element is MethodDecl f && f.GetAttributes().HasAttribute(LaravelFrameworkExtensions.s_Livewire_Atributes_Computed, out var _))
                            fields.Add(new LivewireComponentFieldNode(m, m.Name));
                }

                return fields.ToArray();
            }

            return EmptyArray<IFieldNode>.Instance;
        }

        public override IEnumerable<IMethodNode> GetMethods(TypeMemberFilter filter)
        {
            if ((filter & TypeMemberFilter.Fields) != 0)
                IsLivewireComponent();
            return EmptyArray<IMethodNode>.Instance;
        }

        public override bool TryGetMethod(Name name, out ITableFunction method)
        {
            IsLivewireComponent();

            method = null;
            return false;
        }
    }
}
