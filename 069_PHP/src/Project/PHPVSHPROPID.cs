namespace PHP.Project
{
    /// <summary>
    /// Properties ids used for PHP project specific project properties.
    /// </summary>
    public enum PHPVSHPROPID
    {
        /// <summary>
        /// First id, does not mean property id.
        /// </summary>
        FIRST = 60000,

        /// <summary>
        /// The project is publishable.
        /// </summary>
        IsPublishable = FIRST+1,
    }
}
