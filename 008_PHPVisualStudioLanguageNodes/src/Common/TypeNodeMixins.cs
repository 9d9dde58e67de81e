/*
 * Supplies Laravel mixin classes for Eloquent types, so the members of the builders resolve on
 * models and builders. For the Eloquent Model class it adds the Eloquent Builder and the Query
 * Builder. For the Eloquent Builder it adds the Query Builder and, when the builder carries a
 * binding, each bound model class whose name starts with s_App_Models. Any other type adds nothing
 * to the result.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Common
{
    internal class TypeNodeMixins
    {
        static QualifiedName s_ModelClassName { get => LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Model; }

        public static void CollectWellKnownMixins(ITableType type, List<MixinClassRefNode> result, ClassRefGraph graph, ICallSiteContext binding, ClassRefNode caller)
        {
            if (type.QualifiedName == s_ModelClassName)
            {
                // A caller whose name starts with s_App_Models gets a builder bound to the
                // caller's own type mask, and that builder also exposes properties. Any other
                // caller, including a null one, gets the unbound builder with only methods and
                // constants.
                if (caller != null && caller.QualifiedName.StartsWith(LaravelFrameworkExtensions.s_App_Models))
                {
                    var context = new TypeRefContext();
                    result.Add(new MixinClassRefNode(
                        graph[LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Builder].Bind(graph, context, caller.GetTypeRefMask(context)),
                        MixinFlags.Methods | MixinFlags.Constants | MixinFlags.Properties));
                }
                else
                {
                    result.Add(new MixinClassRefNode(
                        graph[LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Builder],
                        MixinFlags.Methods | MixinFlags.Constants));
                }

                result.Add(new MixinClassRefNode(
                    graph[LaravelFrameworkExtensions.s_Illuminate_Database_Query_Builder],
                    MixinFlags.Methods | MixinFlags.Constants));
            }
            else if (type.QualifiedName == LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Builder)
            {
                result.Add(new MixinClassRefNode(
                    graph[LaravelFrameworkExtensions.s_Illuminate_Database_Query_Builder],
                    MixinFlags.Methods | MixinFlags.Constants));

                // With an empty binding there is no model type to look up, so only the Query
                // Builder mixin is added.
                if (!binding.IsEmptyBinding())
                {
                    TypeRefContext context;
                    TypeRefMask mask;
                    // A bound node with exactly one type argument and its own context supplies the
                    // model type directly. Otherwise TModel is bound into a fresh context, and the
                    // mask falls back to default if that binding fails.
                    if (binding is BoundClassRefNode b && b.BoundTypeArguments.Length == 1 && b.TypeRefContext != null)
                    {
                        context = b.TypeRefContext;
                        mask = b.BoundTypeArguments[0];
                    }
                    else
                    {
                        context = new TypeRefContext();
                        if (!binding.TryBindTemplateType(new Name("TModel"), context, out mask))
                            mask = default;
                    }

                    // Only object types whose names start with s_App_Models are added, and only
                    // for constants and properties.
                    foreach (var t in context.GetObjectTypes(mask))
                        if (t.QualifiedName.StartsWith(LaravelFrameworkExtensions.s_App_Models))
                            result.Add(new MixinClassRefNode(
                                graph[t.QualifiedName],
                                MixinFlags.Constants | MixinFlags.Properties));

                }
            }
        }
    }
}
