namespace PHP.Project
{
    /// <summary>
    /// Holder of the php project reference.
    /// </summary>
    public interface IPhpProjectHolder
    {
        /// <summary>
        /// Reference of the php project.
        /// </summary>
        object PhpProjectObj { get; }
    }
}
