/*
 * Produces code actions that insert a stub override of an inherited method into a PHP class body.
 * EnumeratePrototypes walks the class reference graph from the type through its base types and
 * yields each method name once. The ResolveMethodOverrideAction overloads turn such a method, or
 * one looked up by name, into an action whose full insertion text is built up front, or into null
 * when IsOverrideable is false. The finished action ignores its inputs: IsAppliable is always true
 * and Apply returns the stored replacement.
 */
using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    public class ImplementMethodOverrideAction : ICodeAction
    {
        public TextReplacement Replacement { get; }

        public TypeDecl ContainingType { get; }

        public IMethodNode Prototype { get; }

        public string Header { get; }

        /// <summary>
        /// For a prototype named foo whose MemberOf is named Base, the title is "Implement
        /// Base::foo".
        /// </summary>
        public string Title => string.Format("Implement {0}{1}{2}", Prototype.MemberOf.Name, "::", Prototype.Name);

        public CodeActionInfo Info => KnownCodeActions.ImplementMethodOverride;

        /// <summary>
        /// Offered over the class heading, although Replacement inserts its text near the end of
        /// the body.
        /// </summary>
        public Span AppliableSpan => ContainingType.HeadingSpan;

        public TextReplacement Apply(TokensBuffer tokens, int position) => Replacement;
        
        public bool IsAppliable(TokensBuffer tokens, int position) => true;

        /// <summary>
        /// The loop body runs once before MoveNext is first called, and continue inside a do-while
        /// jumps to the while condition, so a base type that is not ITypeNodeEx is skipped without
        /// ending the walk.
        /// </summary>
        static IEnumerable<IMethodNode> EnumeratePrototypes(TypeNode self)
        {
            var graph = self.Project.GetClassRefGraph();
            var currentNode = graph[self];
            // Short method names already seen across the whole walk; the first type in walk order
            // to supply a name wins.
            var duplicitySet = new HashSet<Name>();

            var enumerator = graph.GetBaseTypes(currentNode).GetEnumerator();
            try
            {
                do
                {
                    var visited = new HashSet<QualifiedName>();

                    IEnumerable<IMethodNode> methods;
                    // For a merged class, the methods of every variation are concatenated;
                    // repeated names among them are collapsed by duplicitySet below.
                    if (MergedClass.IsMerged(enumerator.Current.TypeInfo, out var variations))
                    {
                        methods = variations.OfType<ITypeNodeEx>().SelectMany(tex => tex.GetMethods(visited, TypeMemberFilter.AllExcludingInaccessible | TypeMemberFilter.AbstractOnly));
                    }
                    else
                    {
                        if (!(enumerator.Current.TypeInfo is ITypeNodeEx texx))
                            continue;

                        methods = texx.GetMethods(visited, TypeMemberFilter.AllExcludingInaccessible | TypeMemberFilter.AbstractOnly);
                    }
                    foreach (var p in methods){
                        // The name is reserved before the next check, so a MethodNode declared on
                        // the type itself still hides same-named methods reached later in the
                        // walk.
                        if(duplicitySet.Add(p.QualifiedName.Name)){
                            if(!(p is MethodNode) || enumerator.Current != currentNode){
                                // A merged function is represented by its first variation.
                                var func = MergedFunction.IsMerged(p, out var functionVariations) ? functionVariations[0] : p;
                                if(func is IMethodNode methodNode){
                                    yield return methodNode;
                                }
                            }
                        }
                    }
                } while (enumerator.MoveNext());
            }
            finally
            {
                enumerator.Dispose();
            }
        }

        /// <summary>
        /// Lazy: prototypes are resolved only as the caller enumerates, and non-overridable ones
        /// give null, which WhereNotNull removes.
        /// </summary>
        public static IEnumerable<ImplementMethodOverrideAction> ResolveMethodOverrideActions(TypeNode self, bool generatePhpDoc, string tabString = "    ")
            => EnumeratePrototypes(self)
                .Select(p => ResolveMethodOverrideAction(self, p, generatePhpDoc, tabString))
                .WhereNotNull();

        /// <summary>
        /// Walks the same base-type sequence as EnumeratePrototypes and returns the first action
        /// built from a method with this name; null comes back when the type's own MethodNode of
        /// that name is reached first or when no step yields an action.
        /// </summary>
        public static ImplementMethodOverrideAction ResolveMethodOverrideAction(TypeNode self, Name method, bool generatePhpDoc, string tabString = "    ")
        {
            var graph = self.Project.GetClassRefGraph();
            var currentNode = graph[self];
            var enumerator = graph.GetBaseTypes(currentNode).GetEnumerator();
            try
            {
                do
                {
                    var item = enumerator.Current.GetMethod(method);
                    if(item is MethodNode && enumerator.Current == currentNode)
                        break;
                    if(MergedFunction.IsMerged(item, out var variations))
                        item = variations[0];
                    if(item is IMethodNode methodNode){                    
                        if(ResolveMethodOverrideAction(self, methodNode, generatePhpDoc, tabString) is ImplementMethodOverrideAction action)
                            return action;
                    }
                } while (enumerator.MoveNext());
            }
            finally
            {
                enumerator.Dispose();
            }
            return null;
		}

        public static ImplementMethodOverrideAction ResolveMethodOverrideAction(TypeNode self, IMethodNode prototype, bool generatePhpDoc, string tabString = "    ")
        {
            if(prototype.IsOverrideable())
            {
                var context = NameUtils.GetNamingContext(self.TypeDecl);
                
                var builder = ObjectPool.StringBuilderPool.Allocate();
                builder.AppendLine();
                if(generatePhpDoc)
                {
                    builder.AppendLine(tabString + "/**");
                    builder.AppendLine(tabString + " * @inheritDoc");
                    builder.AppendLine(tabString + " */");
                }
                // Renders the declaration with type hints using the class's naming context; the
                // attribute mask is All with the Abstract bit toggled, so Abstract is left out of
                // the modifiers allowed into the header.
                var text = prototype.HeaderString(
                    true,
                    TypeHintKind.TypeAndParameterNames,
                    TypeHintKind.TypeAndParameterNames,
                    true,
                    false,
                    false,
                    PhpMemberAttributes.All ^ PhpMemberAttributes.Abstract,
                    true,
                    false,
                    true,
                    false,
                    int.MaxValue,
                    context);
                builder.AppendLine(tabString+text + " {");
                // Abstract prototypes get an empty body; any other prototype gets one call on
                // parent:: built from the header rendered without type hints.
                if(!prototype.MemberAttributes.IsAbstract()){
                    var returnType = prototype.GetReturnType();
                    // "return " is prefixed only when a return type is known, is neither never nor
                    // void, and the method is not the constructor; every & is stripped from the
                    // rendered call.
                    builder.AppendLine(tabString+tabString + (returnType.HasValue && !returnType.IsNever() && !returnType.IsVoid() && !Name.SpecialMethodNames.Construct.Equals(prototype.Name) ? "return " : null) + "parent::" + prototype.HeaderString(
                        false,
                        TypeHintKind.Nothing,
                        TypeHintKind.Nothing,
                        false,
                        false,
                        true,
                        0,
                        false,
                        false,
                        true,
                        false,
                        int.MaxValue).Replace("&", "")+";");
                }
                builder.AppendLine(tabString+"}");

                // Zero-length span at BodySpan.End - 1, so the text is inserted before the body's
                // last character and replaces nothing; with generatePhpDoc it reads: blank line,
                // three-line @inheritDoc block, header plus " {", optional forwarding line, then
                // "}".
                return new ImplementMethodOverrideAction(self.TypeDecl, prototype, new TextReplacement{Span = new Span(self.TypeDecl.BodySpan.End-1, 0), NewText = ObjectPool.StringBuilderPool.GetStringAndFree(builder)}, text);
			}
            return null;
        }

        private ImplementMethodOverrideAction(TypeDecl containingType, IMethodNode prototype, TextReplacement replacement, string header)
        {
            this.ContainingType = containingType;
            this.Prototype = prototype;
            this.Replacement = replacement;
            this.Header = header;
        }
    }
}
