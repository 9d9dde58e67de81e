using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;
using static Renvilia.PHP.Refactoring.FindMemberSearchContext<Renvilia.PHP.Syntax.VariableName>;
using static Renvilia.PHP.Refactoring.FindMemberSearchContext<Renvilia.PHP.Syntax.Name>;

namespace Renvilia.PHP.Refactoring
{
    ///<summary>
    /// Helper class contining methods for constructing <see cref="MemberSearchContext"/> instances.
    /// </summary>
    public struct MemberSearchContext
    {
        static void AddMemberScopes(Dictionary<Name, MemberScope> members, ITypeProvider types, QualifiedName typeName, Name methodName, bool isPrivate)
        {
            // A private method can match only in its own type, so no prototype lookup is made.
            if (isPrivate)
            {
                //private method does not have to have prototypes by definition
                members[methodName] = new MemberScope(new HashSet<QualifiedName> { typeName }, privateMatch: true);
            }
            else
            {
                //each protype maintains an original visibility (as declared there)
                //if the prototypes are disjunct (they don't overlap by any arbitrary path of subclassing/subinterface), each one has distinct non-zero MemberOf
                //otherwise, if there is a hierarchy connection, the MemberOf is union of both
                IReadOnlyList<ITableTypeMember>? prototypes = types.TryFindPrototypes(typeName, methodName);
                if (prototypes != null)
                {
                    //each prototypes can have different name than method member we are looking for
                    foreach (ITableTypeMember p in prototypes)
                    {
                        // Several prototypes may share a name; their declaring types are merged
                        // into one scope instead of replacing each other.
                        if (!members.TryGetValue(p.MemberName, out MemberScope storedScope))
                        {
                            //this is just an initialization
                            storedScope = new MemberScope(new HashSet<QualifiedName>());
                        }
                        // UnionWith adds to the stored set in place and returns a new scope over
                        // that same set.
                        members[p.MemberName] = storedScope.UnionWith(p, aliasedName: p.MemberName != methodName);
                    }
                }
                else
                {
                    //process itself doesn't match any criteria
                    members[methodName] = new MemberScope(new HashSet<QualifiedName> { typeName }, privateMatch: false);
                }
            }
        }

        ///<summary>
        /// Makes search context containing all methods declared in a specific <see cref="TypeDecl"/>.
        /// </summary>
        /// <param name="tdecl">Type declaration.</param>
        /// <param name="types">Type information provider.</param>
        /// <returns>Prepared search context.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="tdecl"/> is <B>null</B>.</exception>
        public static FindMemberSearchContext<Name> DeclaredMethodsOfType(TypeDecl tdecl, ITypeProvider types)
        {
            Contract.ThrowIfNull(tdecl);

            // Capacity is half the member count as a rough guess of how many are methods; a
            // duplicate method name overwrites the earlier entry.
            Dictionary<Name, MemberScope> members = new(tdecl.Members.Count / 2); //halved capacity; minimum of 3
            foreach (TypeMemberDecl tmdecl in tdecl.Members)
            {
                if (tmdecl is MethodDecl method)
                {
                    AddMemberScopes(members, types, tdecl.QualifiedName, (Name)method.Name, method.Modifiers.Visibility() == Syntax.PhpMemberAttributes.Private);
                }
            }
            return new FindMemberSearchContext<Name>(members);
        }

        ///<summary>
        /// Makes search context containing single method from <see cref="TypeMemberDecl"/> in <paramref name="node"/>.
        /// </summary>
        /// <param name="node">Node information.</param>
        /// <param name="types">Type information provider.</param>
        /// <returns>Prepared search context.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="node"/> is <B>null</B>.</exception>
        public static FindMemberSearchContext<Name> SingleMethod(INodeInfo node, ITypeProvider types)
        {
            Contract.ThrowIfNull(node);

            Name methodName = new Name(node.ElementName);
            Dictionary<Name, MemberScope> members = new(1);
            // Null type names give an empty context; an empty list gives the name with no known
            // declaring type.
            if (node.TypeNames != null)
            {
                if (node.TypeNames.Count > 0)
                {
                    for (int i = 0; i < node.TypeNames.Count; ++i)
                    {
                        AddMemberScopes(members, types, node.TypeNames[i], methodName, node.IsPrivate());
                    }
                }
                else
                {
                    // An empty MemberOf makes the scope IsEmpty, meaning the declaring type is
                    // unknown.
                    members[methodName] = new MemberScope(memberOf: new HashSet<QualifiedName>(), privateMatch: node.IsPrivate());
                }
            }
            return new FindMemberSearchContext<Name>(members);
        }

        ///<summary>
        /// Makes search context containing single field from <see cref="TypeMemberDecl"/> in <paramref name="node"/>.
        /// </summary>
        /// <param name="node">Node information (it's super ClassRefKind when enclosing class is known).</param>
        /// <param name="types">Type information provider.</param>
        /// <returns>Prepared search context.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="node"/> is <B>null</B>.</exception>
        public static FindMemberSearchContext<VariableName> SingleField(INodeInfo node, ITypeProvider types)
        {
            Contract.ThrowIfNull(node);

            var members = new Dictionary<VariableName, MemberScope>(1);
            if (node.TypeNames != null)
            {
                if (node.TypeNames.Count > 0)
                {
                    // Every iteration uses the same key, so the bases found for all type names
                    // are collected into one scope.
                    for (int i = 0; i < node.TypeNames.Count; ++i)
                    {
                        VariableName fieldName = new VariableName(node.ElementName);
                        if (!members.TryGetValue(fieldName, out MemberScope fieldScope))
                            members[fieldName] = fieldScope = new MemberScope(new HashSet<QualifiedName>(), privateMatch: node.IsPrivate());
                        fieldScope.MemberOf.Add(types.FindBaseWithField(node.TypeNames[i], node.ElementName));
                    }
                }
                else
                {
                    //No prior information; but we know we are accessing 'tdecl.fieldName'; this can only be a valid php code when accessing protected member from a derived class or public/'magic' member.
                    //private member wouldn't comply as we would know about it..
                    members[new VariableName(node.ElementName)] = new MemberScope(new HashSet<QualifiedName>(), privateMatch: node.IsPrivate());
                }
            }
            return new FindMemberSearchContext<VariableName>(members);
        }

        ///<summary>
        /// Makes search context containing all fields declared in a specific <see cref="TypeDecl"/>.
        /// </summary>
        /// <param name="tdecl">Type declaration.</param>
        /// <param name="types">Type information provider.</param>
        /// <returns>Prepared search context.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="tdecl"/> is <B>null</B>.</exception>
        public static FindMemberSearchContext<VariableName> DeclaredFieldsOfType(TypeDecl tdecl, ITypeProvider types)
        {
            Contract.ThrowIfNull(tdecl);

            var members = new Dictionary<VariableName, MemberScope>(); //minimum of 3
            HashSet<QualifiedName>? memberOf = null;
            foreach (TypeMemberDecl tmdecl in tdecl.Members)
            {
                if (tmdecl is FieldDeclList fieldList)
                {
                    // One set is created lazily and shared by all field scopes of this type, so
                    // changing it affects all of them.
                    memberOf ??= new HashSet<QualifiedName> { tdecl.QualifiedName };
                    foreach (FieldDecl field in fieldList.Fields)
                    {
                        members[field.Name] = new MemberScope(memberOf, privateMatch: fieldList.Modifiers.Visibility() == PhpMemberAttributes.Private);
                    }
                }
                else if (tmdecl is PropertyDecl decl)
                {
                    memberOf ??= new HashSet<QualifiedName> { tdecl.QualifiedName };
                    members[(VariableName)decl.Name] = new MemberScope(memberOf, privateMatch: decl.Modifiers.Visibility() == PhpMemberAttributes.Private);
                }
            }
            return new FindMemberSearchContext<VariableName>(members);
        }

        ///<summary>
        /// Makes search context containing single constant from <see cref="ConstDeclList"/> in <paramref name="node"/>.
        /// </summary>
        /// <param name="node">Node information.</param>
        /// <param name="types">Type information provider.</param>
        /// <returns>Prepared search context.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="node"/> is <B>null</B>.</exception>
        public static FindMemberSearchContext<VariableName> SingleClassConstant(INodeInfo node, ITypeProvider types)
        {
            Contract.ThrowIfNull(node);

            Dictionary<VariableName, MemberScope> members = new(1);
            if (node.TypeNames != null)
            {
                // As with fields, the bases for all type names are collected under one key; an
                // empty list gives an empty context, unlike the method and field cases.
                for (int i = 0; i < node.TypeNames.Count; ++i)
                {
                    VariableName constName = new VariableName(node.ElementName);
                    if (!members.TryGetValue(constName, out MemberScope constScope))
                        members[constName] = constScope = new MemberScope(new HashSet<QualifiedName>(), privateMatch: node.IsPrivate());
                    constScope.MemberOf.Add(types.FindBaseWithConstant(node.TypeNames[i], node.ElementName));
                }
            }
            return new FindMemberSearchContext<VariableName>(members);
        }

        ///<summary>
        /// Makes search context containing all constants declared in a specific <see cref="TypeDecl"/>.
        /// </summary>
        /// <param name="tdecl">Type declaration.</param>
        /// <param name="types">Type information provider.</param>
        /// <returns>Prepared search context.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="tdecl"/> is <B>null</B>.</exception>
        public static FindMemberSearchContext<VariableName> DeclaredClassConstsOfType(TypeDecl tdecl, ITypeProvider types)
        {
            Contract.ThrowIfNull(tdecl);

            var members = new Dictionary<VariableName, MemberScope>(); //minimum of 3
            HashSet<QualifiedName>? memberOf = null;
            foreach (TypeMemberDecl tmdecl in tdecl.Members)
            {
                if (tmdecl is ConstDeclList constDeclList)
                {
                    memberOf ??= new HashSet<QualifiedName> { tdecl.QualifiedName };
                    foreach (ClassConstantDecl constDecl in constDeclList.Constants)
                    {
                        members[constDecl.Name] = new MemberScope(memberOf, privateMatch: constDeclList.Modifiers.Visibility() == PhpMemberAttributes.Private);
                    }
                }
                else if (tmdecl is EnumCaseDecl enumCase)
                {
                    memberOf ??= new HashSet<QualifiedName> { tdecl.QualifiedName };
                    // Enum cases are searched as class constants under their case name.
                    members[new VariableName(enumCase.Name.Name.Value)] = new MemberScope(memberOf, privateMatch: enumCase.Modifiers.Visibility() == PhpMemberAttributes.Private);
                }
            }
            return new FindMemberSearchContext<VariableName>(members);
        }

        /// <summary>Additional information about a member being searched for.</summary>
        public readonly struct MemberScope
        {
            /// <summary> Type which is expected to originally declare the member.</summary>
            public readonly HashSet<QualifiedName> MemberOf;

            /// <summary>When true, this member is a <c>private</c> member with known <see cref="MemberOf"/> so it cannot be of subtype either.</summary>
            public readonly bool PrivateMatch;

            /// <summary>Whether the member name does differ from usages. This happens when prototype is declared with different name and the usage is a prototype.</summary>
            public readonly bool AliasedName;

            /// <summary>
            /// Also true for a default-constructed scope, whose MemberOf is null.
            /// </summary>
            public bool IsEmpty => MemberOf == null || MemberOf.Count == 0;

            /// <exception cref="ArgumentNullException"><paramref name="memberOf"/> is <B>null</B>.</exception>
            public MemberScope(HashSet<QualifiedName> memberOf, bool privateMatch = false, bool aliasedName = false)
            {
                // Null is rejected so that UnionWith can add to the set without checking.
                MemberOf = memberOf ?? throw new ArgumentNullException(nameof(memberOf));
                PrivateMatch = privateMatch;
                AliasedName = aliasedName;
            }

            public MemberSearchContext.MemberScope UnionWith(ITableTypeMember member, bool aliasedName = false)
            {
                MemberOf.Add(member.MemberOf);
                // Private and aliased states are sticky: once true for any merged prototype, they
                // stay true.
                return new(MemberOf, PrivateMatch || member.MemberAttributes.Visibility() == PhpMemberAttributes.Private, AliasedName | aliasedName);
            }
        }
    }
}
