/*
 * Gathers the public and protected members a class inherits from base types and trait uses into
 * the shared `_members` table, checks doc-block `@extends`/`@implements` requirements of used
 * traits and interfaces, and reports abstract members left unimplemented. `AddBase` and
 * `AddTraitUse` fill the table; `AddImplementationMethod` and `AddImplementationProperty` later
 * look up the same table to find what a declared member overrides. `AddBaseMember` keeps an
 * earlier non-trait entry, so base members must be added before the type's own members for the
 * override checks to see them. `FinalizeDeclaration` runs last and reads the `Ignored` flag stored
 * with each entry.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Utilities;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Library;
using System;
using ClassRefNode = Renvilia.PHP.ControlFlow.TypeRef.Helpers.ClassRefNode;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    internal sealed partial class OverloadHelper : ICallSiteContext, IDisposable
    {
        #region AddBase

        /// <summary>
        /// Members of a non-abstract, non-interface, non-trait base are stored as ignored, so
        /// `FinalizeDeclaration` never asks for them. For example, for C extends concrete B extends
        /// abstract A, B is instantiable, so A's abstract methods are also stored as ignored, since
        /// B must already implement them.
        /// </summary>
        public void AddBase(ClassRefNode t, INamedTypeRef typeUseRef)
        {
            var isInstantiable = !t.IsAbstract && !t.IsInterface && !t.IsTrait;

            // An aliased type returns false after recursing, so its doc-block tags and further
            // base types are not processed.
            if (AddBaseMembers(t.TypeInfo, isInstantiable))
            {
                CheckExtendsImplements(t.TypeInfo, typeUseRef);

                // Only the direct type gets `typeUseRef`; errors for further bases fall back to
                // the class name span.
                foreach (var tinfo in _graph.GetBaseTypes(t))
                {
                    if (AddBaseMembers(tinfo.TypeInfo, isInstantiable || (!tinfo.IsAbstract && !tinfo.IsInterface)))
                    {
                        CheckExtendsImplements(tinfo.TypeInfo, null);
                    }
                }
            }
        }

        /// <summary>
        /// Checks correct @extends and @implements marks in doc-block
        /// </summary>
        public void CheckExtendsImplements(ITableType tinfo, INamedTypeRef typeUseRef)
        {
            // Only a class declaration can fail these requirements; an interface or trait being
            // checked is skipped.
            if (!TypeNode.IsClass) return;

            if (tinfo is not TypeNode ty) return; // Check TypeNode only
            if (!tinfo.IsInterface && !tinfo.IsTrait) return;    // Check for interfaces and traits only

            // for each @extends
            foreach (var tag in ty.TypeDecl.PHPDoc.OfType<TypeVarDescTag>())
            {
                bool iscorrect;
                // `iscorrect` is true when the tag demands a parent class and false when it
                // demands an implemented interface.
                if (tag is ExtendsImplementsTag xtagB)
                {
                    iscorrect = xtagB is ExtendsTag;
                }
                else if (tag is RequireExtendsImplementsTag rtagB)
                {
                    iscorrect = rtagB.IsRequireExtends;
                }
                else
                {
                    continue;
                }

                // The tag's type name is resolved in the naming context of the interface or trait
                // that declares it, not in the current class.
                var cx = new TypeRefContext();
                var typelist = cx.GetObjectTypes(cx.GetTypeMask(tag.TypeName.AsSpan(), ty.Naming, ty, null));

                foreach (var ttype in typelist)
                {
                    // Satisfied only when the class has a base class (for a parent requirement) or
                    // a non-empty implements list (for an interface requirement), and the graph
                    // says the required type is assignable from this class.
                    if ((iscorrect ? TypeNode.BaseClassName.HasValue : TypeNode.TypeDecl.ImplementsList.Length != 0) && _graph.IsAssignableFrom(ttype.QualifiedName, TypeNode.QualifiedName))
                    {
                        // nothing to do
                    }
                    else
                    {
                        var span = typeUseRef != null ? typeUseRef.Span : TypeNode.TypeDecl.Name.Span;
                        _errors.Add((iscorrect ? Err.TypeExpectsParent : Err.TypeExpectsInterface).At(span, tinfo.IsTrait ? "trait" : "interface", tinfo.QualifiedName.ToString(), ttype.QualifiedName.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Private members are filtered out and never reach `_members`. Merged declarations are
        /// each added in turn, so for a name found in several of them the first stored entry stays.
        /// </summary>
        internal bool AddBaseMembers(ITableType tinfo, bool isFinalized)
        {
            if (tinfo is ITypeNodeEx tdesc)
            {
                foreach (var m in tdesc.GetMethods(null, TypeMemberFilter.Public | TypeMemberFilter.Protected))
                {
                    AddBaseMethod(m, null, isFinalized, out _);
                }
                foreach (var m in tdesc.GetFields(null, TypeMemberFilter.Public | TypeMemberFilter.Protected))
                {
                    AddBaseMember(m, null, isFinalized, out _);
                }
                return true;
            }

            if (MergedTableNode<MergedClass, ITableType>.IsMerged(tinfo, out var targets))
            {

                for (int i = 0; i < targets.Count; i++)
                {
                    AddBaseMembers((ITypeNode)targets[i], isFinalized);
                }
                return true;
            }

            if (tinfo is AliasedTypeNode aliased)
            {
                AddBaseMembers(aliased.Original, isFinalized);
            }
            return false;
        }

        /// <summary>
        /// `ignored` is stored as `MemberInfo.Ignored`, which makes `FinalizeDeclaration` skip the
        /// member.
        /// </summary>
        void AddBaseMethod(IMethodNode m, TraitsUse isTraitUse, bool ignored, out IMethodNode existing)
        {
            AddBaseMember(m, isTraitUse, ignored, out existing);
        }

        /// <summary>
        /// Records a member inherited from a base type or brought in by a trait use. <paramref name="existing"/> gets the
        /// member of the same name recorded before. A trait member replaces it; a member of a base type further up does not,
        /// the one known from the type below stays.
        /// </summary>
        void AddBaseMember<TMember>(TMember m, TraitsUse isTraitUse, bool ignored, out TMember existing) where TMember : class, ITableTypeMember
        {
            var name = MemberName.Create(m);
            if (_members.TryGetValue(name, out var member))
            {
                existing = member.MemberNode as TMember;
                if (isTraitUse == null)
                {
                    return;
                }
            }
            else
            {
                existing = null;
            }

            // A trait member overwrites any earlier entry, including the type's own; the caller
            // gets the old entry through `existing`.
            _members[name] = new MemberInfo(m, ignored);
        }

        #endregion

        #region TraitUse & FinalizeTrait

        /// <summary>
        /// Each enumeration receives its own pooled set, returned when its `using` block ends, so
        /// method and field enumeration track their traits independently. Trait members are stored
        /// as not ignored, so abstract trait members count in `FinalizeDeclaration`.
        /// </summary>
        public void AddTraitUse(ITables tables, ITypeNode tnode, TraitsUse tuse)
        {
            using (HashSetPool<QualifiedName>.Scoped(out var handled))
            {
                // add all properties and methods the trait has
                foreach (var tm in TypeHelpers.EnumerateTraitMethods(tables, handled, tnode, tuse))
                {
                    AddBaseMethod(tm.AsNode(), tuse, false, out var existingMethod);
                    if (existingMethod != null)
                    {
                        // The previously recorded member acts as the base and the trait's original
                        // method as the override. Passing the use span makes errors point at the
                        // use statement and lets abstract trait methods pass the final and
                        // visibility checks.
                        CheckOverrides(existingMethod, tm.originalMethod, tuse.Span);
                    }
                }
            }

            using (HashSetPool<QualifiedName>.Scoped(out var handledF))
            {
                foreach (var tf in TypeHelpers.EnumerateTraitFields(tables, handledF, tnode, tuse))
                {
                    AddBaseMember(tf, tuse, false, out var existingField);
                    if (existingField != null)
                    {
                        CheckOverrides(existingField, tf, tuse.Span);
                    }
                }
            }
        }

        #endregion

        #region FinalizeDeclaration

        /// <summary>
        /// Reports only when the abstract flag is set in `_baseMembersAttrs` and this type is not
        /// abstract, an interface or a trait. Nothing is reported after `MarkUnknownBase`, since
        /// members of an unresolved base never entered `_members`.
        /// </summary>
        public void FinalizeDeclaration()
        {
            if ((_baseMembersAttrs & PhpMemberAttributes.Abstract) != 0 && !AllowsAbstracts)
            {
                // errors
                if (!HasUnknownBase())
                {
                    ValueList<IMethodNode> abstract_methods = default;
                    ValueList<IFieldNode> abstract_fields = default;

                    foreach (var h in _members.Values)
                    {
                        // Ignored entries come from instantiable bases, which must already have
                        // implemented their abstract members.
                        if (h.Ignored) continue;

                        var m = h.MemberNode;
                        if (!IsAbstract(m)) continue;

                        if (m is IMethodNode method)
                        {
                            // must implement abstract methods from parent class
                            if (method is MethodNode m1)
                            {
                                // An abstract method still owned by this type is left out here.
                                // Members whose node is not a `MethodNode` are always listed.
                                if (m1.TypeNode != _type)   // Ignore methods defined in current class
                                {
                                    abstract_methods.Add(method);
                                }
                            }
                            else
                            {
                                abstract_methods.Add(method);
                            }
                        }
                        else if (m is IFieldNode f)
                        {
                            if (f is FieldNode f1)
                            {
                                if (f1.TypeNode != _type)
                                {
                                    abstract_fields.Add(f);
                                }
                            }
                            else
                            {
                                abstract_fields.Add(f);
                            }
                        }
                    }

                    // All missing methods form one error carrying insertable stubs; missing
                    // properties form a second error listing their names, e.g. abstract `a` and
                    // `b` give "$a, $b".
                    if (abstract_methods.Count != 0)
                        _errors.Add(new UnimplementedAbstractMethodsError(_type.TypeDecl.HeadingSpan, _type, AsSignatures(ref abstract_methods)));

                    if (abstract_fields.Count != 0)
                        _errors.Add(Err.UnimplementedAbstracts.At(_type.TypeDecl.HeadingSpan, this._type.QualifiedName.Name.Value, "properties", abstract_fields.Join(", ", p => "$" + p.Name)));
                }
            }
        }

        /// <summary>
        /// Stubs keep the order in which the methods were collected from `_members`.
        /// </summary>
        UnimplementedAbstractMethodsError.MethodOverrideStub[] AsSignatures(ref ValueList<IMethodNode> methods)
        {
            var signatures = new UnimplementedAbstractMethodsError.MethodOverrideStub[methods.Count];

            for (int i = 0; i < signatures.Length; i++)
            {
                signatures[i] = AsSignature(methods[i]);
            }

            return signatures;
        }

        /// <summary>
        /// Used only when no visibility flag is set: it measures the source modifiers instead. If
        /// the span holds "abstract public function" (24 chars), 24 - 8 - 9 = 7 ≥ 6, so true; for
        /// "abstract function", 17 - 8 - 9 = 0, so false.
        /// </summary>
        static bool HasPublicModifier(IMethodNode method)
        {
            if (method.MemberAttributes.Visibility() == 0)
            {
                if (method is MethodNode methodNode)
                {
                    // method declaration header: [modifiers] function name(...)
                    // - find the length of modifiers other than abstract, final and static
                    var length = methodNode.MethodDecl.ModifiersSpan().Length - "function".Length;
                    if ((method.MemberAttributes & PhpMemberAttributes.Abstract) != 0)
                    {
                        length -= "abstract ".Length;
                    }
                    if ((method.MemberAttributes & PhpMemberAttributes.Final) != 0)
                    {
                        length -= "final ".Length;
                    }
                    if ((method.MemberAttributes & PhpMemberAttributes.Static) != 0)
                    {
                        length -= "static ".Length;
                    }

                    return length >= "public".Length;
                }
            }

            return false;
        }

        UnimplementedAbstractMethodsError.MethodOverrideStub AsSignature(IMethodNode method)
        {
            var memberVisibilityDescription = string.Empty;
            // The protected flag wins; "public " is prefixed only when written in source,
            // otherwise the stub has no visibility keyword.
            if ((method.MemberAttributes & PhpMemberAttributes.Protected) != 0)
            {
                memberVisibilityDescription = "protected ";
            }
            else if (HasPublicModifier(method))
            {
                memberVisibilityDescription = "public ";
            }

            // The header is built in this type's naming context, so type names in the stub read as
            // they would inside the implementing class.
            return new UnimplementedAbstractMethodsError.MethodOverrideStub
            {
                FunctionHeader = memberVisibilityDescription + FunctionHelpers.HeaderString(method, functionKeyword: true, TypeHintKind.None, TypeHintKind.None, splitParametersMaxLineLength: 0, naming: this._type.TypeDecl.GetNamingContext()),
                FunctionName = new Name(method.Name)
            };
        }

        #endregion
    }
}
