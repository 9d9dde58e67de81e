/*
 * Turns a parsed PHP file into the code elements that carry CodeLens data. EnumerateContexts walks
 * the declared functions and types, and each type's members, lazily yielding a context per
 * element. Each context pairs the syntax node with a NodeInfo describing its name, kind, heading
 * span and containing type. CreateNodeInfo builds that NodeInfo in the same form refactoring model
 * resolution uses, and returns null for nodes it does not recognise.
 */
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Refactoring.Implementation;

namespace PHP.VisualStudio.Language.Editor.CodeLens
{
    /// <summary>
    /// Helper methods to resolve <see cref="INodeInfo"/> objects out of various nodes.
    /// </summary>
    internal static class PhpCodeLensContextResolver
    {
        /// <summary>
        /// Maps a type member to one name: the method's own name, or the first declared field or
        /// constant of a declaration list; any other member kind gets Name.EmptyBaseName.
        /// </summary>
        private static Name MemberName(TypeMemberDecl member)
        {
            switch (member)
            {
                case MethodDecl method:
                    return method.Name;

                case FieldDeclList field:
                    return new Name(field.Fields[0].Name.Value);

                case ConstDeclList cns:
                    return new Name(cns.Constants[0].Name.Value);

                default:
                    return Name.EmptyBaseName;
            }
        }

        /// <summary>
        /// Yields lazily, so the AST is read only as the caller enumerates. Order is all functions
        /// first, then each type immediately followed by its members. Members go through
        /// CreateNodeInfo, so a member it does not support still yields a context, but with a null
        /// NodeInfo.
        /// </summary>
        public static IEnumerable<CodeLensDataContext> EnumerateContexts(GlobalCode/*!*/ast)
        {
            var functions = ast.GetDeclaredFunctions();
            var types = ast.GetDeclaredTypes();

            // The file node is resolved once and shared by every NodeInfo yielded for this AST.
            var file = GlobalCodeNode.GetNode(ast);

            for (int i = 0; i < functions.Length; i++)
            {
                var function = functions[i];
                // The NodeInfo is built inline here with the same values CreateNodeInfo would give
                // for a FunctionDecl.
                yield return new CodeLensDataContext
                {
                    Element = function,
                    NodeInfo = new NodeInfo
                    {
                        File = file,
                        ElementName = function.Name.Name.Value,
                        NodeKind = NodeKind.Function,
                        ElementSpan = function.HeadingSpan,
                    }
                };
            }

            for (int i = 0; i < types.Length; i++)
            {
                var type = types[i];
                yield return new CodeLensDataContext
                {
                    Element = type,
                    NodeInfo = new NodeInfo
                    {
                        File = file,
                        ElementName = type.QualifiedName.ToString(),
                        NodeKind = NodeKind.Type,
                        ElementSpan = type.HeadingSpan,
                    }
                };

                // Every member is yielded, whatever its kind; filtering is left to CreateNodeInfo
                // and the consumer.
                var members = type.Members;
                for (var j = 0; j < members.Count; j++)
                {
                    var member = members[j];
                    yield return new CodeLensDataContext
                    {
                        Element = member,
                        NodeInfo = CreateNodeInfo(file, member)
                    };
                }
            }
        }

        /// <summary>
        /// Creates a <see cref="INodeInfo"/> instance which can be used by refactoring and others.
        /// </summary>
        /// <param name="file">Reference to the node file info.</param>
        /// <param name="symbol">Associated symbol which will be behind Code Lens.</param>
        /// <returns>The corresponding <see cref="INodeInfo"/> instance or <c>null</c> if the given <see cref="IAstNode"/> is not recognized.</returns>
        public static INodeInfo CreateNodeInfo(IFileInfo file, IAstNode symbol)
        {
            // Code Lens works exactly the same way as resolving model in refactoring does
            // so we will just make it shiny and convert them into NodeInfo class.

            var info = new NodeInfo() { File = file, };
            switch (symbol)
            {
                case FunctionDecl function:
                    info.ElementName = function.Name.Name.Value;
                    info.NodeKind = NodeKind.Function;
                    info.ElementSpan = function.HeadingSpan;
                    break;

                case TypeDecl type:
                    info.ElementName = type.QualifiedName.ToString();
                    info.NodeKind = NodeKind.Type;
                    info.ElementSpan = type.HeadingSpan;
                    break;

                case MethodDecl method:
                    info.ElementName = method.Name.Name.Value;
                    info.NodeKind = NodeKind.Method;
                    info.ElementSpan = method.HeadingSpan;
                    // Members carry their containing type's qualified name so the element can be
                    // found within that type rather than by bare name.
                    info.TypeNames = new[] { method.ContainingType.QualifiedName };
                    break;

                // Only single-field declarations are accepted; for example "public $a, $b;" has
                // two fields, matches no case and falls through to the null default.
                case FieldDeclList fieldDecl when fieldDecl.Fields.Count == 1:
                    info.ElementName = fieldDecl.Fields[0].Name.Value;
                    info.NodeKind = NodeKind.Property;
                    info.ElementSpan = fieldDecl.Span;
                    info.TypeNames = new[] { fieldDecl.ContainingType.QualifiedName };
                    break;

                // The property pattern applies the same single-item rule to class constant lists
                // as the field case does.
                case ConstDeclList { Constants: { Count: 1 } } constDecl:
                    info.ElementName = constDecl.Constants[0].Name.Value;
                    info.NodeKind = NodeKind.ClassConstant;
                    info.ElementSpan = constDecl.Span;
                    info.TypeNames = new[] { constDecl.ContainingType.QualifiedName };
                    break;

                // Global constants have no containing type, so TypeNames stays unset.
                case GlobalConstDeclList { Constants: { Count: 1 } } constDecl:
                    info.ElementName = constDecl.Constants[0].Name.Value;
                    info.NodeKind = NodeKind.Constant;
                    info.ElementSpan = constDecl.Span;
                    break;

                // Enum cases are reported with the ClassConstant kind, the same as class
                // constants.
                case EnumCaseDecl enumCase:
                    info.ElementName = enumCase.Name.Name.Value;
                    info.NodeKind = NodeKind.ClassConstant;
                    info.ElementSpan = enumCase.Span;
                    info.TypeNames = new[] { enumCase.ContainingType.QualifiedName };
                    break;

                // Returning null rather than a partly filled info signals that no CodeLens context
                // can be resolved for this node.
                default:
                    // Not supported.
                    return null;
            }

            return info;
        }
    }
}
