using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Defines a type alias declared by <c>@template identifier</c> or <c>@implements class-name&lt;...&gt;</c>.
    /// It is declared for current scope (if available in <see cref="CurrentScopeTypeRefContext"/>).
    /// </summary>
    public abstract class TypeAliasRef
    {
        /// <summary>
        /// A template type without a bound has the base defaults: empty TypeSpec, null Naming and
        /// null TypeContext.
        /// </summary>
        private sealed class SimpleTemplateTypeRef : TypeAliasRef
        {
            public SimpleTemplateTypeRef(Name name)
                : base(name)
            {
            }

            public override bool IsTemplateTypeArgument => true;
        }

        /// <summary>
        /// Inside TypeAliasRef, this nested class hides the enclosing TypeRef namespace name.
        /// </summary>
        private sealed class TypeRef : TypeAliasRef
        {
            /// <summary>
            /// A null importType leaves IsImportedType false, which marks a local alias or template
            /// type.
            /// </summary>
            public TypeRef(Name name, TypeSpec typeSpec, NamingContext naming, ITypeContext typeContext, bool isTemplateTypeArgument, string importType = null, QualifiedName importFrom = default)
                : base(name)
            {
                TypeSpec = typeSpec;
                Naming = naming;
                TypeContext = typeContext;
                IsTemplateTypeArgument = isTemplateTypeArgument;
                ImportedType = importType;
                ImportedFrom = importFrom;
            }

            public override TypeSpec TypeSpec { get; }

            public override NamingContext Naming { get; }

            public override ITypeContext TypeContext { get; }

            public override bool IsTemplateTypeArgument { get; }

            public override QualifiedName ImportedFrom { get; }

            public override string ImportedType { get; }
        }

        /// <summary>
        /// Gets value indicating whether this is a template type argument.
        /// </summary>
        public abstract bool IsTemplateTypeArgument { get; }

        /// <summary>
        /// Creates a new instance of <see cref="TemplateTypeRef"/>.
        /// </summary>
        public static TypeAliasRef CreateTemplateTypeRef(Name name) => new SimpleTemplateTypeRef(name);

        /// <summary>
        /// Creates a new instance of <see cref="TypeAliasRef"/>.
        /// </summary>
        public static TypeAliasRef Create(TypeAliasTag tag, NamingContext naming, ITypeContext types)
        {
            // The tag is required. Naming and types may be null.
            if (tag == null)
            {
                throw new System.ArgumentNullException(nameof(tag));
            }

            // Both names are needed for an import. A tag lacking either is handled as a plain
            // alias.
            if (tag.IsImportType(out var fromType, out var fromClass) && fromType != null && fromClass != null)
            {
                // The source class name is resolved through class aliases and the current
                // namespace. A null naming passes nulls for both.
                return CreateImport(
                    identifier: (Name)tag.Identifier,
                    naming: naming,
                    types: types,
                    importedType: fromType,
                    importedFrom: QualifiedName.TranslateAlias(QualifiedName.Parse(fromClass, false), AliasKind.Class, naming?.Aliases, naming?.CurrentNamespace));
            }
            else
            {
                // An empty type name on a template tag yields the simple unbound form.
                return CreateAlias((Name)tag.Identifier, tag.TypeName, naming, types, isTemplateTypeArgument: tag.IsTemplateTypeArgument);
            }
        }

        public static TypeAliasRef CreateImport(Name identifier, NamingContext naming, ITypeContext types, string importedType, QualifiedName importedFrom)
        {
            // The cast picks the string conversion to TypeSpec, so an import stores an empty
            // TypeSpec, not a type.
            return new TypeRef(identifier, (string)null, naming, types, isTemplateTypeArgument: false, importedType, importedFrom);
        }

        /// <summary>
        /// Creates a new instance of <see cref="TypeAliasRef"/>.
        /// </summary>
        public static TypeAliasRef CreateAlias(Name identifier, string typeName, NamingContext naming, ITypeContext types, bool isTemplateTypeArgument)
        {
            // @template T (without bound)
            if (string.IsNullOrEmpty(typeName) && isTemplateTypeArgument)
            {
                // Only an unbound template gets the simple form. A bounded one keeps its bound as
                // the TypeSpec.
                return CreateTemplateTypeRef(identifier);
            }

            // T or T as Y / implements Y / etc.
            return new TypeRef(identifier, typeName, naming, types, isTemplateTypeArgument);
        }

        /// <summary>
        /// One shared empty array is returned, so callers must not write into it.
        /// </summary>
        public static TypeAliasRef[] EmptyArray => Renvilia.PHP.Syntax.EmptyArray<TypeAliasRef>.Instance;

        /// <summary>
        /// Gets the identifier of the template type $T, or type alias name.
        /// </summary>
        public Name Name { get; }

        /// <summary>
        /// Original class in which's the type alias has been originally imported from.
        /// </summary>
        public virtual QualifiedName ImportedFrom => default;

        /// <summary>
        /// Original type alias name that has been imported.
        /// </summary>
        public virtual string ImportedType => null;

        /// <summary>
        /// Gets value wether this instance is just an alias to a type, like <c>@import-type</c>.
        /// </summary>
        public bool IsTypeAliasDefinition => !IsTemplateTypeArgument;

        /// <summary>
        /// Gets value indicating whether this type alias has been imported from a class and is not defined in current context.
        /// </summary>
        public bool IsImportedType => ImportedType != null;

        /// <summary>
        /// Gets reference to the type string.
        /// </summary>
        public virtual TypeSpec TypeSpec => default;

        /// <summary>
        /// Gets <see cref="NamingContext"/> in which's the expression <see cref="TypeSpec"/> declared.
        /// </summary>
        public virtual NamingContext Naming => null;

        /// <summary>
        /// Gets type context for the given <see cref="TypeSpec"/>.
        /// </summary>
        public virtual ITypeContext TypeContext => null;

        /// <summary>
        /// Name is set once here and has no setter.
        /// </summary>
        public TypeAliasRef(Name name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Utility methods for <see cref="TypeAliasRef"/>.
    /// </summary>
    public static class TypeAliasRefExtensions
    {
        /// <summary>
        /// The match is ordinal and case-sensitive, and the first match wins. A null array gives
        /// false, but array elements must not be null.
        /// </summary>
        public static bool TryFind(this TypeAliasRef[] types, Name name, out TypeAliasRef tref)
        {
            if (types != null)
            {
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i].Name.Value.Equals(name.Value, System.StringComparison.Ordinal))
                    {
                        tref = types[i];
                        return true;
                    }
                }
            }

            tref = null;
            return false;
        }

        /// <summary>
        /// A null array counts as zero template types.
        /// </summary>
        public static int CountTemplateTypes(this TypeAliasRef[] types)
        {
            int result = 0;

            if (types != null)
            {
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i].IsTemplateTypeArgument)
                    {
                        result++;
                    }
                }
            }

            return result;
        }
    }
}
