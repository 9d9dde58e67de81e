using System;

namespace Renvilia.PHP.Nodes
{
    /// <summary>
    /// Which sources of a parameter or return type are asked for, or printed.
    /// The basic sources are <see cref="TypeHint"/> (the declared type), <see cref="DocComment"/>
    /// (the PHPDoc type) and <see cref="InferredFromCode"/>; the other flags tune how the type is
    /// printed. The remaining names are aliases the callers use for the same sets.
    /// </summary>
    [Flags]
    public enum TypeHintKind
    {
        /// <summary>
        /// No type.
        /// </summary>
        None = 0,

        /// <summary>
        /// The type declared in the signature.
        /// </summary>
        TypeHint = 1,

        /// <summary>
        /// The type written in the PHPDoc comment.
        /// </summary>
        DocComment = 2,

        /// <summary>
        /// The type inferred by analysis of the code.
        /// </summary>
        InferredFromCode = 4,

        /// <summary>
        /// A missing type is printed as unknown rather than left out.
        /// </summary>
        UnknownType = 8,

        /// <summary>
        /// The return type is printed.
        /// </summary>
        Return = 16,

        /// <summary>
        /// The parameter types are printed.
        /// </summary>
        Param = 32,

        /// <summary>
        /// Class names are printed shortened by the aliases of the naming context.
        /// </summary>
        ShortAliases = 64,

        /// <summary>
        /// The parameter names are printed along with their types.
        /// </summary>
        ParameterNames = 128,

        AnyTypeHint = TypeHint | DocComment,

        All = TypeHint | DocComment | InferredFromCode,

        AllReturn = All | Return,

        ParameterTypePlusReturn = Param | Return,

        TypeAndParameterNames = TypeHint | ParameterNames,

        NoTypeHint = None,
        Nothing = None,

        TypeHints = TypeHint,
        Declared = TypeHint,
        Declaration = TypeHint,
        Strict = TypeHint,
        Original = TypeHint,
        Signature = TypeHint,
        Type = TypeHint,

        Docblock = DocComment,
        DocBlock = DocComment,

        Inferred = InferredFromCode,

        BothHints = AnyTypeHint,
        Combined = AnyTypeHint,
        Canonical = AnyTypeHint,
        NullOrNotNull = AnyTypeHint,

        Default = All,
        Complete = All,
        Flags = All,
    }
}
