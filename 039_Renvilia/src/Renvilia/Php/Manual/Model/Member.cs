using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

#nullable enable

namespace Renvilia.PHP.Manual.Model
{
    [Flags]
    public enum MemberAttributes
    {
        /// <summary>
        /// Indicates the member has protected visibility.
        /// </summary>
        Protected = 1,

        /// <summary>
        /// Indicates the member has private visibility.
        /// </summary>
        Private = 2,

        /// <summary>
        /// Indicates the member is final and cannot be overridden.
        /// </summary>
        Final = 4,

        /// <summary>
        /// Indicates the member is declared as abstract.
        /// </summary>
        Abstract = 8,

        /// <summary>
        /// Indicates the member is static.
        /// </summary>
        Static = 16,

        /// <summary>
        /// Mask for the bits (<see cref="IsClass"/>, <see cref="IsInterface"/>, <see cref="IsTrait"/>, <see cref="IsEnum"/>) that identify a type as a class, interface, trait or enum.
        /// </summary>
        TypeKind = IsClass | IsInterface | IsTrait | IsEnum,

        /// <summary>
        /// Indicates the type was declared as a class.
        /// </summary>
        IsClass = 1 << 6,

        /// <summary>
        /// Indicates the type was declared as an interface.
        /// </summary>
        IsInterface = 1 << 7,

        /// <summary>
        /// Indicates the type was declared as a trait.
        /// </summary>
        IsTrait = 1 << 8,

        /// <summary>
        /// Indicates the type was declared as an enum.
        /// </summary>
        IsEnum = 1 << 9,

        /// <summary>
        /// Indicates the member is a property.
        /// </summary>
        IsProperty = 1 << 11,

        /// <summary>
        /// Indicates the member is a constant.
        /// </summary>
        IsConstant = 1 << 12,

        /// <summary>
        /// Indicates the member is a readonly property or constant.
        /// </summary>
        IsReadOnly = 1 << 13,

        /// <summary>
        /// Indicates the member is internal and is not part of the public API.
        /// </summary>
        IsInternal = 1 << 14,

        /// <summary>
        /// Indicates the member is ignored.
        /// </summary>
        IsIgnored = 1 << 15,

        /// <summary>
        /// Indicates that the member data was sourced from a <c>DocBlock</c> comment.
        /// </summary>
        IsFromDocBlock = 1 << 16,

        /// <summary>
        /// Indicates a tentative type.
        /// </summary>
        TentativeType = 1 << 17,

        /// <summary>The member is deprecated.</summary>
        Obsolete = 1 << 18,

        /// <summary>The method is the class constructor.</summary>
        Constructor = 1 << 19,

        // Names the code model uses for the bits above.
        Public = 0,
        Constant = IsConstant,
        ReadOnly = IsReadOnly,
        Readonly = IsReadOnly,
        Interface = IsInterface,
        Trait = IsTrait,
        Enum = IsEnum,
        /// <summary>A method declared by a PHPDoc <c>@method</c> tag.</summary>
        PhpDocMethod = IsFromDocBlock,
        Virtual = IsFromDocBlock,
    }

    /// <summary>
    /// Base class for members.
    /// </summary>
    public abstract class Member
    {
        /// <summary>
        /// The unique name of the member.
        /// </summary>
        [JsonPropertyName("n")]
        public string Name { get; set; } = null!;

        /// <summary>
        /// Type parameters of templates.
        /// </summary>
        [JsonPropertyName("ta")]
        public string[]? TypeArguments { get; set; }

        /// <summary>
        /// The localized summary of the member.
        /// </summary>
        [JsonPropertyName("d")]
        public LocalizedString? Summary { get; set; }

        /// <summary>
        /// Member's attributes (visibility, modifiers etc.).
        /// </summary>
        [JsonPropertyName("a")]
        public MemberAttributes Attributes { get; set; }

        /// <summary>
        /// Deprecation status and version information of the member.
        /// </summary>
        [JsonPropertyName("c")]
        public CompatibilityInfo? Compatibility { get; set; }

        /// <summary>
        /// The see also of the member.
        /// </summary>
        [JsonPropertyName("see")]
        public string? SeeAlso { get; set; }

        /// <summary>
        /// The external online documentation URL of the member.
        /// </summary>
        [JsonPropertyName("u")]
        public string? Uri { get; set; }

        /// <summary>
        /// Annotations that are used as descriptors.
        /// </summary>
        [JsonPropertyName("an")]
        public string[]? Annotations { get; set; }
    }

    /// <summary>
    /// Information about deprecation, version availability and compatibility of a member.
    /// </summary>
    public class CompatibilityInfo
    {
        /// <summary>
        /// Returns <see langword="true" /> if any compatibility information is present.
        /// </summary>
        [JsonIgnore]
        public bool HasValue => !string.IsNullOrEmpty(DeprecatedFrom) || !string.IsNullOrEmpty(AvailableVersionRange) || !string.IsNullOrEmpty(Message);

        /// <summary>
        /// Gets the version from which the member is deprecated, or <c>null</c> if it is not marked as deprecated.
        /// </summary>
        [JsonPropertyName("d")]
        public string? DeprecatedFrom { get; set; }

        /// <summary>
        /// Gets the version range in which the member is available, or <c>null</c> if there is no availability restriction.
        /// </summary>
        [JsonPropertyName("a")]
        public string? AvailableVersionRange { get; set; }

        /// <summary>
        /// Gets any extra compatibility remarks that cannot be expressed using <see cref="DeprecatedFrom"/> or <see cref="AvailableVersionRange"/>.
        /// </summary>
        [JsonPropertyName("m")]
        public string? Message { get; set; }

        /// <summary>
        /// The member that should be used instead of the member described.
        /// </summary>
        [JsonPropertyName("r")]
        public string? Replacement { get; set; }
    }

    /// <summary>
    /// Class, interface or trait description.
    /// </summary>
    public class Type : Member
    {
        /// <summary>
        /// Full name of the base class, if any.
        /// </summary>
        [JsonPropertyName("b")]
        public string? BaseClass { get; set; }

        /// <summary>
        /// Full name of the interfaces implemented by this type, if any.
        /// </summary>
        [JsonPropertyName("i")]
        public string[]? Interfaces { get; set; }

        /// <summary>
        /// Declared methods.
        /// </summary>
        [JsonPropertyName("m")]
        public List<Function>? Methods { get; set; }

        /// <summary>
        /// Declared constants and properties.
        /// </summary>
        [JsonPropertyName("p")]
        public List<ConstantOrProperty>? ConstantsAndProperties { get; set; }

        /// <summary>
        /// Native extension name.
        /// </summary>
        [JsonPropertyName("e")]
        public string? Extension { get; set; }

        /// <summary>
        /// Mixins.
        /// </summary>
        [JsonPropertyName("mx")]
        public string[]? Mixins { get; set; }

        /// <summary>
        /// Aliases of types.
        /// </summary>
        [JsonPropertyName("types")]
        public Dictionary<string, string>? TypeAliases { get; set; }

        /// <summary>
        /// Declared traits.
        /// </summary>
        [JsonPropertyName("td")]
        public string? TraitUses { get; set; }

        /// <summary>
        /// For facades the accessor is specified.
        /// </summary>
        [JsonPropertyName("fa")]
        public string? FacadeAccessor { get; set; }

        /// <summary>
        /// Returns <c>true</c> if the type is an interface.
        /// </summary>
        [JsonIgnore]
        public bool IsInterface => (Attributes & MemberAttributes.IsInterface) != 0;
    }


    /// <summary>
    /// Constant or property description.
    /// </summary>
    public class ConstantOrProperty : Member
    {
        /// <summary>
        /// The value of the member.
        /// </summary>
        [JsonPropertyName("v")]
        public string? Value { get; set; }

        /// <summary>
        /// The types of the member.
        /// </summary>
        [JsonPropertyName("t")]
        public string? Type { get; set; }

        /// <summary>
        /// The extension the member belongs to, in case the member is declared as native.
        /// </summary>
        [JsonPropertyName("e")]
        public string? Extension { get; set; }

        /// <summary>
        /// Gets a value indicating whether the member is a constant.
        /// </summary>
        [JsonIgnore]
        public bool IsConstant => (Attributes & MemberAttributes.IsConstant) != 0;

        /// <summary>
        /// Gets a value indicating whether the member is a property.
        /// </summary>
        [JsonIgnore]
        public bool IsProperty => (Attributes & MemberAttributes.IsProperty) != 0;
    }
}
