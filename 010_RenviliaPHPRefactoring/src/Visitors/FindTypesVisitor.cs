/*
 * Finds every reference to one type name, in PHP code and in PHPDoc comments, for refactoring.
 * FindReferences builds the visitor and walks either every file or only the target's scope. For a
 * template type it then scans all files for alias tags and import tags tied to it. AST callbacks
 * compare named type references, declarations, trait `insteadof` lists, `self`/`static`/`parent`
 * calls and string literals against `_qname`. PHPDoc type strings go through TypeNameParser with
 * this visitor as the factory, so the factory callbacks read `_current_docblock`, which must be
 * set before each parse. All matches go through AddReference, and AsList returns them.
 */
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using System;
using System.Collections.Generic;
using NameUtils = Renvilia.PHP.Refactoring.Helpers.NameUtils;

#nullable enable

namespace Renvilia.PHP.Refactoring.Visitors
{
    internal sealed class FindTypesVisitor : FindAliasedReferenceVisitor, ITypeNameFactory<int, Span>
    {
        /// <summary>
        /// The doc block whose tags are being examined. The ITypeNameFactory callbacks and
        /// VisitTypeName use it to resolve aliases and template variables and to own new
        /// references. It is null until VisitPHPDocBlock or VisitTypeNames first sets it.
        /// </summary>
        private IDocBlock _current_docblock;

        /// <summary>
        /// Searches type aliases.
        /// </summary>
        public override AliasKind AliasKind => AliasKind.Type;

        /// <summary>
        /// Whether we are searching for template type.
        /// </summary>
        private bool IsTemplateTypeName => (_node.NodeKind & NodeKind.TemplateTypeName) != 0;

        /// <summary>
        /// Initialize references finder.
        /// </summary>
        public FindTypesVisitor(INodeInfo node, ITypeProvider types)
            : base(node, types)
        {
            // Runs after the base constructor has already received `node`, so a null node fails
            // here rather than later during the visit.
            Contract.ThrowIfNull(node);
        }

        /// <summary>
        /// Entry point that builds one visitor per query and returns its collected references.
        /// </summary>
        public static IReadOnlyList<NodeReference> FindReferences(
            IEnumerable<IFileInfo> files,
            ITypeProvider types,
            INodeInfo node)
        {
            var visitor = new FindTypesVisitor(node, types);

            // With no scope, every file is visited. With a scope, only that element in the node's
            // own file is visited, followed by the cross-file template search.
            if (node.Scope == null)
            {
                files.ForEach(visitor.VisitFileInfo);
            }
            else
            {
                visitor.VisitScope(node.Scope, node.File);

                // get template types annotations
                if ((node.NodeKind & NodeKind.TemplateTypeName) != 0)   // if target is a TemplateType
                {
                    // Template aliases are plain identifiers, so a namespaced name is never looked
                    // up as a template variable.
                    if (visitor._qname.IsSimpleName)
                    {
                        if (TemplateTypeHelpers.TryGetTemplateVar(node.Scope, visitor._qname.Name, out var template))
                        {
                            visitor.FindTemplateTypes(template.Tag, template.Scope, files);
                        }
                    }
                }
            }

            // Returns every reference gathered by all the visits above, including those from
            // FindTemplateTypes.
            return visitor.AsList();
        }

        /// <summary>
        /// First resolves `typeName`, the class that owns the alias, either the class it is
        /// imported from or the class declaring it. It then scans each file's PHPDoc blocks for
        /// tags that import `name` from that class or that declare it on that class.
        /// </summary>
        private void FindTemplateTypes(TypeAliasTag tag, ILangElement scope, IEnumerable<IFileInfo> files)
        {
            // With no files there is nothing to scan across, and the scope visit already done by
            // the caller stands alone.
            if (files == null)
            {
                return;
            }

            var name = _qname.Name;
            QualifiedName typeName;

            // the type alias is imported from another type
            if (tag.IsImportType(out var type, out var import))
            {
                // An import tag matters only when the type it brings in has the searched name;
                // otherwise this alias is unrelated.
                if (!_qname.Name.Equals(type))
                {
                    return;
                }

                // The `from` class name is written relative to the scope's namespace and `use`
                // statements, so it needs that naming context to be resolved.
                var sourceContext = Renvilia.PHP.ControlFlow.NameUtils.GetNamingContext(scope);
                if (sourceContext == null)
                {
                    return;
                }

                // resolve the type the alias is imported from
                NameUtils.TryTranslateAlias(sourceContext, QualifiedName.Parse(import, false), AliasKind.Type, out typeName);

            }
            // the type alias is declared on the type itself
            else
            {
                // A locally declared alias counts only when its identifier matches and it sits on
                // a named type, whose full name then becomes the owner to match against.
                if (tag.Identifier.Name == _qname.Name && scope is NamedTypeDecl type1)
                {
                    typeName = type1.QualifiedName;
                }
                else
                {
                    return;
                }
            }

            // find tags importing the type alias from the resolved type
            foreach (var file in files)
            {
                // Files whose AST has no parsed comments are skipped through the null-conditional.
                var phpdocs = file.Ast.GetCodeComments()?.PhpDocBlocks;

                if (phpdocs != null)
                {
                    for (int i = 0; i < phpdocs.Count; i++)
                    {
                        var phpdoc = phpdocs[i];

                        foreach (var tag_id in phpdoc.OfType<TypeAliasTag>())
                        {
                            // Process TypeImportTag : TypeAliasTag or any other template type tag referencing imported one
                            if (!ReferenceEquals(tag_id, tag))
                            {
                                if (tag_id is TypeImportTag typeImportTag && name.Equals(typeImportTag.ImportedType))
                                {
                                    var context = phpdoc.GetNamingContext();
                                    if (context == null)
                                    {
                                        // Without a naming context the import cannot be resolved,
                                        // so the remaining tags of this doc block are abandoned
                                        // and the scan moves to the next block.
                                        break;
                                    }

                                    // The `from` class is resolved in the importing block's own
                                    // context, so `use` aliases in that file still compare equal
                                    // to `typeName`.
                                    NameUtils.TryTranslateAlias(context, QualifiedName.Parse(typeImportTag.ImportedFrom, false), AliasKind.Type, out var from_type);
                                    if (typeName == from_type)
                                    {
                                        // Only import tags whose imported-type span was located in
                                        // the source can yield a reference.
                                        if (typeImportTag.ImportedTypeSpan.IsValid)
                                        {
                                            // the imported type keeps its name
                                            if (typeImportTag.Identifier.Name.Value == _qname.Name.Value)
                                            {
                                                // When the local name matches the imported name, the
                                                // whole containing element is visited, which catches
                                                // both the import tag and later uses under that
                                                // name.
                                                VisitScope(phpdoc.ContainingElement, file);
                                            }
                                            else
                                            {
                                                // the imported type is renamed, reference the imported name only
                                                File = file;
                                                // When the local identifier differs, later uses
                                                // refer to the new name, so only the imported-name
                                                // span is recorded. `File` is set first because
                                                // AddReference attributes the reference to the
                                                // current file.
                                                AddReference(typeImportTag.ImportedTypeSpan, phpdoc, new QualifiedName(_qname.Name), TypeNameMatch.Safe);
                                            }
                                        }
                                    }
                                }

                                // A TypeImportTag is also a TypeAliasTag, so one tag can pass both
                                // this check and the import check above.
                                if (tag_id is TypeAliasTag tag2 && name.Equals((Name)tag2.Identifier))
                                {
                                    var type_decl = phpdoc.ContainingElement as TypeDecl;
                                    // `is true` treats a non-type container, or a null result, as
                                    // no match.
                                    if (type_decl?.QualifiedName.Equals(typeName) is true)
                                    {
                                        // the alias declared on the resolved type
                                        VisitScope(phpdoc.ContainingElement, file);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Clears the file set for the renamed-import case so later AddReference calls do not
            // inherit it.
            File = null;
        }

        /// <summary>
        /// Wraps a bare doc-comment span in a ClassTypeRef owned by the doc block so it can be
        /// stored like an AST reference. A null doc block throws ArgumentNullException.
        /// </summary>
        private void AddReference(Span span, IDocBlock docblock, QualifiedName originalClassName, TypeNameMatch match, bool aliasedName = false)
        {
            ClassTypeRef type = new ClassTypeRef(span, originalClassName)
            {
                ContainingElement = docblock ?? throw new ArgumentNullException(nameof(docblock))
            };

            // assuming the reference found in PHPDoc comment.
            AddReference(span, type, match, aliasedName: aliasedName);
        }

        /// <summary>
        /// Visits named type reference.
        /// </summary>
        /// <param name="tref">Reference.</param>
        /// <returns>Returns whether named type reference was accepted.</returns>
        private bool VisitNamedTypeRef(INamedTypeRef tref)
        {
            // Template names are never matched through AST type references; they are found only
            // through the PHPDoc paths.
            if (IsTemplateTypeName)
            {
                return false;
            }

            if (tref.ClassName == _qname)
            {
                // Marks the match as aliased when the source wrote a different name that
                // translates to the target. For example, with `use Foo\Bar as Baz;`, `Baz`
                // translates to `Foo\Bar`, and the original name `Baz` differs from `Bar`.
                AddReference(tref.Span, tref, TypeNameMatch.Safe, aliasedName: tref is TranslatedTypeRef translated && translated.OriginalType.QualifiedName.GetValueOrDefault().Name.Value != _qname.Name.Value);
                return true;
            }

            // When the target is a string type name, the translated form did not match, so the
            // untranslated original reference is tried recursively.
            if ((_node.NodeKind & NodeKind.StringTypeName) != 0)  // this a string to reference
            {
                if (tref is TranslatedTypeRef translatedTypeRef)
                {
                    if (translatedTypeRef.OriginalType is INamedTypeRef original_type_ref)
                    {
                        return VisitNamedTypeRef(original_type_ref);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Visits class type reference.
        /// </summary>
        /// <param name="x">Reference.</param>
        public override void VisitTranslatedTypeRef(TranslatedTypeRef x)
        {
            VisitNamedTypeRef(x);
        }

        /// <summary>
        /// Visits class type reference.
        /// </summary>
        /// <param name="x">Reference.</param>
        public override void VisitClassTypeRef(ClassTypeRef x)
        {
            VisitNamedTypeRef(x);
        }

        /// <summary>
        /// Visits primitive type reference.
        /// </summary>
        /// <param name="x">Reference.</param>
        public override void VisitPrimitiveTypeRef(PrimitiveTypeRef x)
        {
            // Primitive types have no namespace, so only a simple searched name can match.
            if (_qname.IsSimpleName)
            {
                if (x.SimpleName == _qname.Name)
                {
                    AddReference(x.Span, x, TypeNameMatch.Safe);
                }
            }
        }

        /// <summary>
        /// Visits class declaration identifier.
        /// </summary>
        /// <param name="x">Class declaration.</param>
        public override void VisitTypeDecl(TypeDecl x)
        {
            // offset is the declaration name
            var named_offset = x.Name;

            // The declaration's own name counts as a reference unless a template name is being
            // searched. It is passed with `aliasedName` set to true.
            if (NameUtils.FullTypeName(x) == _qname && (NodeKind.TemplateTypeName & _node.NodeKind) == 0)
            {
                AddReference(named_offset.Span, x, TypeNameMatch.Safe, true);
            }

            // The backing type of an enum, as in `enum E: string`, is visited before the base walk
            // of members.
            VisitElement(x.GetEnumBackingType());  // enumtype
            base.VisitTypeDecl(x);
        }

        public override void VisitTraitsUse(TraitsUse x)    // `use UseTraitName;` and `use MyTrait{}`
        {
            // Only precedence adaptations are inspected; their `insteadof` lists name traits as
            // plain type names.
            if (x.TraitAdaptationBlock != null)
            {
                foreach (var adaptation in x.TraitAdaptationBlock.Adaptations)
                {
                    if (adaptation is TraitsUse.TraitAdaptationPrecedence precedence)
                    {
                        foreach (var type in precedence.IgnoredTypes)
                        {
                            if (type.QualifiedName == _qname)
                            {
                                AddReference(type.Span, type, match: TypeNameMatch.Safe); // specific trait used within `use x { insteadof xy }`
                            }
                        }
                    }
                }
            }

            // The base walk covers the used trait names; the attached PHPDoc block is then visited
            // separately.
            base.VisitTraitsUse(x);
            VisitPHPDocBlock(x.GetPHPDoc());
        }

        /// <summary>
        /// Walks a chain of calls such as `a()-&gt;b()-&gt;c()` iteratively. For each call it
        /// checks its own type info and visits its arguments, then steps to the object it is a
        /// member of. The first member object that is not a DirectFcnCall, possibly null, goes to
        /// VisitElement and ends the loop.
        /// </summary>
        public sealed override void VisitDirectFcnCall(DirectFcnCall x)
        {
            while(true)
            {
                VisitDirectFcnCallNoRecursion(x);

                if (!x.CallSignature.IsEmpty)
                {
                    foreach (var p in x.CallSignature.Parameters)
                    {
                        VisitActualParam(p);
                    }
                }

                if (x.IsMemberOf is DirectFcnCall memberof)   // loop instead of recursion;
                {
                    x = memberof;
                    continue;
                }

                VisitElement(x.IsMemberOf);
                break;
            }
        }

        private void VisitDirectFcnCallNoRecursion(DirectFcnCall x)
        {
            // Type info exists when the call is qualified by a class, including `self`, `static`
            // or `parent`, and its qualified name is compared with the target.
            var infotype = AstUtils.GetTypeInfo(x);

            if (infotype != null && infotype.NodeType == NodeKind.TypeReference && _qname == infotype.QualifiedName)
            {
                AddReference(infotype.Span, new ClassTypeRef(infotype.Span, infotype.QualifiedName) { ContainingElement = x }, TypeNameMatch.Safe);  // `static::`, `self::` or `parent::`
            }
        }

        public override void VisitStringLiteral(StringLiteral x)
        {
            // Only literals that resolve to a type reference are considered, for example a class
            // name written as a string.
            if (TryResolveSymbol(x, out var kind, out var symbol, NodeKind.KindMask) && (kind & NodeKind.KindMask) == NodeKind.TypeReference)
            {
                // The case-insensitive suffix test is a cheap filter. The template flags of the
                // target and the literal must agree, and the full parsed name must equal the
                // target.
                if (x.Value.EndsWith(_qname.Name.Value, StringComparison.InvariantCultureIgnoreCase) &&
                    (_node.NodeKind & NodeKind.TemplateTypeName) == (kind & NodeKind.TemplateTypeName) &&
                    QualifiedName.Parse(x.Value, false) == _qname)
                {
                    // When the target is itself a string type name, literals are not reported
                    // here.
                    if ((_node.NodeKind & NodeKind.StringTypeName) == 0)
                    {
                        AddReference(x.Span, x, TypeNameMatch.Safe);
                    }
                }
            }
        }

        private void VisitTypeNames(
            IDocBlock phpdoc,
            string? tname, Span tspan,
            ref NamingContext? naming
            )
        {
            // Empty type text or a zero-length span means the tag has no type to parse.
            if (string.IsNullOrEmpty(tname) || tspan.Length <= 0)
            {
                return;
            }

            _current_docblock = phpdoc;

            // The parser calls the factory members below with `tspan` as their offset. Their
            // results only signal success, so the parse result is discarded.
            TypeNameParser.Parse<int, Span>(tname.AsSpan(), this, tspan, out _);
        }

        /// <summary>
        /// Handles references in PHPDoc comment.
        /// </summary>
        /// <param name="phpdoc">PHPDoc comment.</param>
        public override void VisitPHPDocBlock(IDocBlock phpdoc)
        {
            if (phpdoc is null)
            {
                return;
            }

            // Set before enumeration so that VisitElement on `@method` parameters and
            // VisitTypeName on `@see` targets use this block.
            _current_docblock = phpdoc;

            NamingContext? naming = null;

            var enumerator = phpdoc.GetEnumerator();
            while (enumerator.MoveNext())
            {
                IDocEntry entry = enumerator.Current;

                // @var type
                if (entry is TypeVarDescTag var_tag)
                {
                    VisitTypeNames(phpdoc, var_tag.TypeName, var_tag.TypeNameSpan, ref naming);
                }

                // @var, @template, @import-type
                if (entry is TypeAliasTag tag)
                {
                    if (_qname.IsSimpleName)
                    {
                        if (tag.Identifier.Name == _qname.Name)
                        {
                            // Without a scope, a matching alias name is not reported. `continue`
                            // also skips the import, `@method` and `@see` checks for this entry.
                            if (_node.Scope == null)   // only declaration
                            {
                                continue;
                            }

                            // `@template T of`
                            AddReference(tag.Identifier.Span, phpdoc, new QualifiedName(tag.Identifier.Name), TypeNameMatch.Safe);
                        }
                    }

                    // `@import-type IMPORTED from Class`
                    if (tag is TypeImportTag tagImport)        // the type the alias is imported from
                    {
                        VisitTypeNames(phpdoc, tagImport.ImportedFrom, tagImport.ImportedFromSpan, ref naming);
                    }
                }

                // `@method`
                if (entry is MethodTag methodTag)
                {
                    // method type
                    VisitTypeNames(phpdoc, methodTag.TypeName, methodTag.TypeNameSpan, ref naming);

                    // Parameter type hints of `@method` are AST nodes, so they go through the
                    // normal element visit and not the string parser.
                    foreach (FormalParam param in methodTag.Parameters)
                    {
                        // parameters
                        if (param != null)
                        {
                            VisitElement(param.TypeHint);
                        }
                    }
                }

                // `@link`, `@see`, `@uses`
                if (entry is SeeTag see_tag && NameUtils.ResolveSymbolName(see_tag, out var qnameRef, out _, out _))
                {
                    // Resolution can succeed without a name, for example when the target is not a
                    // type, so only present names are compared.
                    if (qnameRef.HasValue)
                    {
                        VisitTypeName(qnameRef);
                    }
                }
            }
        }

        /// <summary>
        /// Adds reference if the <paramref name="qnameref"/> matches <c>this</c> references searched for.
        /// </summary>
        private void VisitTypeName(in QualifiedNameRef qnameref)
        {
            // Example: the block's file has `use Foo\Bar as Baz;` and the comment writes `Baz`.
            // Since it is not fully qualified, not a template variable and not a string search, it
            // translates to `Foo\Bar`. `has_alias` becomes true because `Baz` differs from `Bar`
            // and the context holds that alias.
            var qname = qnameref.QualifiedName;   // may not be aliased to the naming context
            var qname_orig = qname;
            var has_alias = false;

            if (!qname.IsFullyQualifiedName)   // no need to check aliases for    `\Name`              global fully qualified names
            {
                if (!qname.IsSimpleName || !TemplateTypeHelpers.TryGetTemplateVar(_current_docblock, qname.Name, out var _))  // no need to check aliases for    `NameClass`         when searching for Template Type Name
                {
                    if ((_node.NodeKind & NodeKind.StringTypeName) == 0)   // no need to check aliases for    `"Name::CONST"`     when searching for string/error/type reference
                    {
                        if (_current_docblock.GetNamingContext() is NamingContext context && NameUtils.TryTranslateAlias(context, qname, AliasKind.Type, out var qname_translated))
                        {
                            has_alias = qname.IsSimpleName && qname.Name.Value != qname_translated.Name.Value && context.TryGetAlias(qname.Name, AliasKind.Type, out var _);
                            qname = qname_translated;
                        }
                    }
                }
            }

            // The reference stores the name as written (`qname_orig`), while the match uses the
            // translated name.
            if (qname == _qname)
            {
                AddReference(qnameref.Span, _current_docblock, qname_orig, match: TypeNameMatch.Safe, aliasedName: has_alias);
            }
        }

        /// <summary>
        /// Handles one named type inside a PHPDoc type. `parent`, `self` and `static` return -1 and
        /// are never reported here. Spans are relative to the parsed text, so `offset.Start` is
        /// added: with an offset at 100 and an identifier at 6 of length 3, the reference is
        /// Span(106, 3).
        /// </summary>
        int ITypeNameFactory<int, Span>.Type(Span offset, Span identifier_span, ReadOnlySpan<char> identifier, int[] arguments)
        {
            if (identifier.Equals(Name.ParentClassName.Value.AsSpan(), StringComparison.Ordinal) == false &&
                identifier.Equals(Name.SelfClassName.Value.AsSpan(), StringComparison.Ordinal) == false &&
                identifier.Equals(Name.StaticClassName.Value.AsSpan(), StringComparison.Ordinal) == false)
            {
                // Known PHPDoc types are compared case-insensitively with a simple target and
                // never alias-translated.
                if (Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc.IsKnownType(identifier))
                {
                    // search only in simple names
                    if (_qname.IsSimpleName)
                    {
                        if (identifier.Equals(_qname.Name.Value.AsSpan(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            AddReference(new Span(offset.Start + identifier_span.Start, identifier_span.Length), _current_docblock, _qname, TypeNameMatch.Safe);
                        }
                    }

                    return 0;
                }
                else if (identifier.IndexOfAny('-', '.') >= 0)
                {
                    // Names containing `-` or `.` are rejected with -1 and produce no reference.
                    return -1;
                }

                var qref = new QualifiedNameRef(new Span(offset.Start + identifier_span.Start, identifier_span.Length), QualifiedName.Parse(identifier, false));
                VisitTypeName(qref);

                return 0;
            }

            return -1;
        }

        /// <summary>
        /// The callable's name, as in `Closure(int): void`, is checked like any other type name;
        /// its parameters and return type are not inspected here.
        /// </summary>
        int ITypeNameFactory<int, Span>.Callable(Span offset, Span identifier_span, ReadOnlySpan<char> identifier, NameElementPair<int>[] arguments, int returns)
            => ((ITypeNameFactory<int, Span>)this).Type(offset, identifier_span, identifier, null);

        int ITypeNameFactory<int, Span>.Array(Span arg, Span span, int element)
            => 0;

        int ITypeNameFactory<int, Span>.StructuredArray(Span arg, Span span, NameElementPair<int>[] items)
        {
            return 0;
        }

        /// <summary>
        /// Only the built-in `object` shape matches, and only when `object` itself is the searched
        /// name.
        /// </summary>
        int ITypeNameFactory<int, Span>.Object(Span offset, Span identifier_span, NameElementPair<int>[] items)
        {
            if (_qname.IsSimpleName)
            {
                if (_qname.Equals(QualifiedName.Object))
                {
                    AddReference(new Span(offset.Start + identifier_span.Start, identifier_span.Length), _current_docblock, _qname, TypeNameMatch.Safe);

                    return 0; // primitive
                }
            }

            return -1;
        }

        /// <summary>
        /// These combinators return 0 and add no references themselves.
        /// </summary>
        int ITypeNameFactory<int, Span>.Nullable(Span arg, Span span, int element) => 0;  // nullable | null 
        int ITypeNameFactory<int, Span>.Negation(Span arg, Span span, int element) => 0;
        int ITypeNameFactory<int, Span>.Union(Span arg, int left, int right) => 0;
        int ITypeNameFactory<int, Span>.Intersection(Span arg, int left, int right) => 0;
        int ITypeNameFactory<int, Span>.Enclosed(Span arg, Span span, int element, bool isInParentheses) => 0;

        /// <summary>
        /// Conditions are not evaluated; null is passed on as the condition result.
        /// </summary>
        bool? ITypeNameFactory<int, Span>.EvaluateCondition(Span arg, ConditionOperation<int> operation)
        {
            return null;
        }

        /// <summary>
        /// Reports the condition operand when it is not a `$parameter`, is a template variable of
        /// the current block, and equals the target name exactly under ordinal comparison.
        /// </summary>
        int ITypeNameFactory<int, Span>.ConditionalReturn(Span offset, Span span, ConditionOperation<int> operation, bool? conditionResult, int @true, int @false)
        {
            // the operand of the condition
            ReadOnlySpan<char> parameter = operation.identifier;

            // resolve template type from PHPDocs
            if (_qname.IsSimpleName && _current_docblock != null && parameter[0] != '$')
                if (TemplateTypeHelpers.TryGetTemplateVar(_current_docblock, new Name(parameter.ToString()), out _))
                {
                    if (_qname.Name.Value.AsSpan().Equals(parameter, StringComparison.Ordinal))
                    {
                        AddReference(new Span(offset.Start + span.Start, parameter.Length), _current_docblock, _qname, TypeNameMatch.Safe);
                    }
                }

            return 0;
        }

        /// <summary>
        /// Quoted strings and numbers are skipped. For a constant such as `Foo::BAR`, the index of
        /// `::` is 3, so `Foo` is passed to Type with Span(span.Start, 3). An index of 0, a leading
        /// `::`, has no class part and is ignored.
        /// </summary>
        int ITypeNameFactory<int, Span>.Literal(Span offset, Span span, ReadOnlySpan<char> value)
        {
            if (value.IsEmpty == false && value[0] != '"' && value[0] != '\''
                && char.IsNumber(value[0]) == false)
            {
                var idx_colons = value.IndexOf("::".AsSpan(), StringComparison.Ordinal);
                if (idx_colons > 0)
                {
                    ((ITypeNameFactory<int, Span>)this).Type(offset, new Span(span.Start, idx_colons), value.Slice(0, idx_colons), null);
                }
            }

            return 0;
        }

        /// <summary>
        /// Template type declarations in the type string return 0 and add nothing; template names
        /// are matched through alias tags and ConditionalReturn.
        /// </summary>
        int ITypeNameFactory<int, Span>.TemplateType(Span arg, Span span, int type, int ancestor, ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan)
            => 0;
    }
}
