using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
  /// <summary>
  /// Analysis that checks all types, their visibility, abstractness and member implementation.
  /// </summary>
  ///
  internal sealed class TypeAnalysis
    {
        private readonly ITables _tables;
        private readonly ClassRefGraph _graph;
        private readonly bool _reportUnknown;

        #region OnError

        /// <summary>
        /// Errors are appended to the list passed to the constructor; the caller owns it and reads
        /// the results.
        /// </summary>
        List<CommonError> ErrorSink { get; }

        /// <summary>
        /// Reports an error.
        /// </summary>
        public void OnError(CommonError error) => ErrorSink.Add(error ?? throw new ArgumentNullException(nameof(error)));

        #endregion

        public TypeAnalysis(IProjectContainer project, bool reportUnknown, List<CommonError> errorSink)
        {
            _tables = project.Tables;
            _graph = ClassRefGraph.Get(project.Tables);
            _reportUnknown = reportUnknown;
            ErrorSink = errorSink ?? throw new ArgumentNullException(nameof(errorSink));
        }

        /// <summary>
        /// Connect types.
        /// </summary>
        public void Analyse(TypeNode type)
        {
            var tdecl = type.TypeDecl;

            var checker = new OverloadHelper(_graph, type, ErrorSink);

            // ****
            // --- step one: load and check all base types we extend and implement
            // This will set basic type properties like IsAbstract or FinallySealed
            // If there is an error (sealed extended), we don't connect discovered type and continue with other types

            // load transitive interface base types
            foreach (var itype in tdecl.ImplementsList)
            {
                var i = _graph[itype.ClassName];
                if (i.Exists)
                {
                    // check it is an interface
                    if (i.IsInterface)
                    {
                        checker.AddBase(i, itype);
                    }
                    else
                    {
                        OnError(Err.NotInterface.At(itype.Span, itype.ClassName.ToString()));
                    }
                }
                else if (_reportUnknown)
                {
                    OnError(new UnknownTypeError(itype));
                }
            }

            // built-in enums:
            if (tdecl.MemberAttributes.IsEnum())
            {
                // Enums implicitly get the unit enum interface members; backed enums (with a
                // backing type) also get the backed enum interface members, so both sets count
                // when checking what the enum implements.
                checker.AddBaseMembers(_graph[TypeNodeEnum.s_UnitEnumInterfaceName].TypeInfo, true);

                if (tdecl.GetEnumBackingType() != null)
                {
                    checker.AddBaseMembers(_graph[TypeNodeEnum.s_BackedEnumInterfaceName].TypeInfo, true);
                }
            }

            // load base type
            if (tdecl.BaseClass != null)
            {
                var baseqname = tdecl.BaseClass.ClassName;
                // if the type is base of itself (declared with the same name), short-cut the graph building
                // and just report the error:
                if (baseqname == tdecl.QualifiedName)
                {
                    checker.MarkUnknownBase();

                    OnError(new UnknownTypeError(tdecl.BaseClass));
                }
                else
                {
                    var baseref = _graph[baseqname];
                    if (baseref.Exists)
                    {
                        // check the base is not final
                        if (baseref.IsFinal)
                        {
                            OnError(Err.ParentFinalClass.At(tdecl.BaseClass.Span, baseqname.ToString()));
                        }
                        else if (baseref.IsTrait)
                        {
                            OnError(Err.ParentTrait.At(tdecl.BaseClass.Span, type.Name, baseqname.ToString()));
                        }
                        else if (baseref.IsInterface)
                        {
                            OnError(Err.ParentInterface.At(tdecl.BaseClass.Span, type.Name, baseqname.ToString()));
                        }
                        else
                        {
                            checker.AddBase(baseref, tdecl.BaseClass);
                        }
                    }
                    else
                    {
                        // A missing parent always marks the base as unknown; the error itself is
                        // only reported when unknown types are reported.
                        checker.MarkUnknownBase();
                        if (_reportUnknown) OnError(new UnknownTypeError(tdecl.BaseClass));
                    }
                }
            }

            // ****
            // --- step two: check members we declare: overloads and implementations
            // no load of base members is done here
            foreach (var m in type.MethodsFromDecls)
            {
                checker.AddImplementationMethod(m);
            }
            foreach (var f in type.FieldsFromDecls)
            {
                checker.AddImplementationProperty(f);
            }
            // Trait use runs after own methods and fields are added, so trait members are merged
            // into a class whose declared members are already known.
            foreach (var x in type.Traits) AnalyseTraitUse(checker, x);

            // check type hints
            if (_reportUnknown)
            {
                // fields
                foreach (var f in type.FieldsFromDecls) CheckTypeHint(f.TypeRef);
            }

            // ****
            // --- step four: load base methods and properties
            // check again and CheckOverloads if we have new info
            checker.FinalizeDeclaration();

            // release and dispose
            checker.Dispose();
        }

        void CheckTypeHint(TypeRef tref)
        {
            // Primitive hints and a missing hint need no lookup; nullable and union or
            // intersection hints are unwrapped recursively so each named part is checked.
            switch (tref)
            {
                case null:
                case PrimitiveTypeRef:
                    break;

                case INamedTypeRef named:
                    CheckUnknownType(named);
                    break;

                case NullableTypeRef nullable:
                    CheckTypeHint(nullable.TargetType);
                    break;

                case MultipleTypeRef multiple:
                    foreach (var tr in multiple.MultipleTypes) CheckTypeHint(tr);
                    break;
            }
        }

        void CheckUnknownType(INamedTypeRef/*!*/named)
        {
            var qname = named.ClassName;
            if (_tables.GetClass(qname) == null)
            {
                // named type ref, potentially a type name
                if (named is TranslatedTypeRef translated && translated.OriginalType is ReservedTypeRef)
                {
                    return; // built-in types
                }

                OnError(new UnknownTypeError(named));
            }
        }

        /// <summary>
        /// Check trait types compliance. Add trait members to the <paramref name="class"/>.
        /// </summary>
        void AnalyseTraitUse(OverloadHelper/*!*/@class, TraitsUse/*!*/x)
        {
            var type = @class.TypeNode;

            // Traits can declare to implement interfaces.
            // Classes which use such trait are checked to use the changes interfaces.
            foreach (var item in x.TraitsList)
            {
                // Only named trait refs are resolved; other kinds of refs in the list are skipped
                // here but still passed to AddTraitUse below.
                if (item is INamedTypeRef itemref)
                {
                    var trait = _tables.GetClass(itemref.ClassName);
                    if (trait != null)
                    {
                        if (trait.IsTrait)
                        {
                            @class.CheckExtendsImplements(trait, itemref);
                        }
                        else
                        {
                            OnError(Err.NotTrait.At(itemref.Span, x.ContainingType.Name.ToString(), itemref.ClassName.ToString()));
                        }
                    }
                    else if (_reportUnknown)
                    {
                        OnError(new UnknownTypeError(itemref));
                    }
                }
            }

            // adds trait methods and properties to the class
            @class.AddTraitUse(_tables, type, x);
        }
    }
}
