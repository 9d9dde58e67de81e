namespace Renvilia.PHP.Nodes.TypeRef
{
    public static class PhpDataTypeEnum
    {
        /// <summary>
        /// Mask of <see cref="PhpDataType"/> values for values that are nullable.
        /// </summary>
        const int NullableTypesMask = 962;

        /// <summary>
        /// Determines whether NULL can be assigned to the given <paramref name="code"/>.
        /// </summary>
        public static bool IsNullable(this PhpDataType code) => (NullableTypesMask & 1 << ((int)code)) != 0;
    }
}
