/*
 * Reports a class that leaves abstract members unimplemented, carrying the offending type and one
 * stub per missing member. The base error message receives the type's name, a member-kind word and
 * the stubs joined by newlines, each rendered through OverrideStub.ToString. The properties
 * variant fixes that word to "properties".
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Text;
using System;
using System.Linq;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    public abstract class UnimplementedAbstractMembersError : CommonError
    {
        public ITypeNode ContainingType { get; }

        public OverrideStub[] Signatures { get; }

        public UnimplementedAbstractMembersError(Span span, ITypeNode containingType, string identifier, OverrideStub[] signatures)
        : base(span, Err.UnimplementedAbstracts, containingType.Name, identifier,
                                                                          string.Join("\n", signatures))
        {
            ContainingType = containingType;
            Signatures = signatures;
        }

        public struct OverrideStub
        {
            public string Header;

            public string Name;

            public QualifiedName ContainingType;

            public NodeKind Kind;

            /// <summary>
            /// Both flags must be present together. A method member with ContainingType Foo and
            /// Name bar renders as Foo::bar(), and a field member renders as Foo::$bar. Any other
            /// kind falls back to the bare Name.
            /// </summary>
            public override string ToString()
            {
                if ((Kind & (NodeKind.MethodDecl | NodeKind.Member)) == (NodeKind.MethodDecl | NodeKind.Member))
                {
                    return ContainingType.Name.Value + "::" + Name + "()";
                }
                else if ((Kind & (NodeKind.FieldDecl | NodeKind.Member)) == (NodeKind.FieldDecl | NodeKind.Member))
                {
                    return ContainingType.Name.Value + "::$" + Name;
                }
                else
                {
                    return Name;
                }
            }
        }
    }

    public class UnimplementedAbstractPropertiesError : UnimplementedAbstractMembersError
    {
        public UnimplementedAbstractPropertiesError(Span span, ITypeNode containingType, OverrideStub[] signatures)
        : base(span, containingType, "properties", signatures)
        {

        }
    }
}
