namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Kind of a PHP value, as reported by <see cref="ITypeRef.TypeCode"/>.
    /// The values index the mask in <see cref="PhpDataTypeEnum"/>: <c>Null</c>, <c>Array</c>,
    /// <c>Object</c>, <c>Resource</c> and <c>Callable</c> accept <c>NULL</c>.
    /// </summary>
    public enum PhpDataType
    {
        /// <summary>
        /// The type is not a PHP data type, e.g. a template type argument.
        /// </summary>
        Undefined = 0,

        Null = 1,

        Bool = 2,

        Int = 3,

        Float = 4,

        String = 5,

        Array = 6,

        Object = 7,

        Resource = 8,

        Callable = 9,

        Mixed = 10,

        Never = 11,

        /// <summary>
        /// A closure or a callable signature.
        /// </summary>
        Lambda = 12,

        /// <summary>
        /// Same as <see cref="Undefined"/>.
        /// </summary>
        Unknown = Undefined,
    }
}
