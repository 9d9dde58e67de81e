using System;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Modifiers of a type or a type member.
    /// </summary>
    [Flags]
    public enum PhpMemberAttributes
    {
        None = 0,

        /// <summary>Public visibility, the default; it has no bit of its own.</summary>
        Public = 0,
        Private = 1,
        Protected = 2,

        /// <summary>The visibility bits.</summary>
        VisibilityMask = Private | Protected,
        VisibilityModifiers = VisibilityMask,
        AccessMask = VisibilityMask,

        Static = 4,
        Abstract = 8,
        Final = 16,
        IsFinal = Final,
        ReadOnly = 32,
        Readonly = ReadOnly,

        /// <summary>A class constant.</summary>
        Const = 64,

        /// <summary>The type is an interface.</summary>
        Interface = 128,
        /// <summary>The type is a trait.</summary>
        Trait = 256,
        /// <summary>The type is an enum.</summary>
        Enum = 512,

        InterfaceOrTraitOrEnum = Interface | Trait | Enum,

        /// <summary>The write visibility of a property: <c>private(set)</c>, <c>protected(set)</c>, <c>public(set)</c>.</summary>
        Private2 = 1024,
        Protected2 = 2048,
        Public2 = 4096,
        AllVisibility2 = Private2 | Protected2 | Public2,

        /// <summary>The type is declared more than once, e.g. conditionally.</summary>
        Ambiguous = 8192,

        /// <summary>A type whose members are provided at run time (the code model marks it; no syntax sets it).</summary>
        Magic = 16384,

        /// <summary>Every bit.</summary>
        All = VisibilityMask | Static | Abstract | Final | ReadOnly | Const | InterfaceOrTraitOrEnum | AllVisibility2 | Ambiguous | Magic,

        /// <summary>Any attributes match; the same as <see cref="All"/>.</summary>
        Matching = All,
    }

    public static class PhpMemberAttributesExtensions
    {
        /// <summary>
        /// The visibility bits: <see cref="PhpMemberAttributes.Public"/>, <see cref="PhpMemberAttributes.Private"/> or <see cref="PhpMemberAttributes.Protected"/>.
        /// </summary>
        public static PhpMemberAttributes Visibility(this PhpMemberAttributes attrs) => attrs & PhpMemberAttributes.VisibilityMask;

        /// <summary>
        /// The visibility keyword: <c>public</c>, <c>private</c> or <c>protected</c>.
        /// </summary>
        public static string VisibilityString(this PhpMemberAttributes attrs)
        {
            switch (attrs.Visibility())
            {
                case PhpMemberAttributes.Private: return "private";
                case PhpMemberAttributes.Protected: return "protected";
                default: return "public";
            }
        }

        public static bool IsStatic(this PhpMemberAttributes attrs) => (attrs & PhpMemberAttributes.Static) != 0;

        public static bool IsPrivate(this PhpMemberAttributes attrs) => (attrs & PhpMemberAttributes.VisibilityMask) == PhpMemberAttributes.Private;

        public static bool IsProtected(this PhpMemberAttributes attrs) => (attrs & PhpMemberAttributes.VisibilityMask) == PhpMemberAttributes.Protected;
        public static bool IsAbstract(this PhpMemberAttributes attrs) => (attrs & PhpMemberAttributes.Abstract) != 0;
        public static bool IsFinal(this PhpMemberAttributes attrs) => (attrs & PhpMemberAttributes.Final) != 0;
        public static bool IsReadOnly(this PhpMemberAttributes attrs) => (attrs & PhpMemberAttributes.ReadOnly) != 0;
        public static bool IsInterface(this PhpMemberAttributes attrs) => (attrs & PhpMemberAttributes.Interface) != 0;
        public static bool IsTrait(this PhpMemberAttributes attrs) => (attrs & PhpMemberAttributes.Trait) != 0;
        public static bool IsEnum(this PhpMemberAttributes attrs) => (attrs & PhpMemberAttributes.Enum) != 0;
        public static bool IsMagic(this PhpMemberAttributes attrs) => (attrs & PhpMemberAttributes.Magic) != 0;
        /// <summary>A class: neither an interface, a trait nor an enum.</summary>
        public static bool IsClass(this PhpMemberAttributes attrs) => (attrs & (PhpMemberAttributes.Interface | PhpMemberAttributes.Trait | PhpMemberAttributes.Enum)) == 0;
    }
}
