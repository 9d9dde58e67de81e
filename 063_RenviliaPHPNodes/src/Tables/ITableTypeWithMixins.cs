namespace Renvilia.PHP.Nodes.Tables
{
    /// <summary>
    /// Represents a type that can also have mixins.
    /// </summary>
    public interface ITableTypeWithMixins : ITableType, ITableWithQualifiedName, ITableWithTypeArguments
    {
        /// <summary>
        /// Gets a list of type names that are mixed into this type.
        /// An empty array if there are no mixins.
        /// </summary>
        Syntax.QualifiedName[] GetMixins();
    }
}
