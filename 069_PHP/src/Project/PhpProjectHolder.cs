namespace PHP.Project
{
    /// <summary>
    /// Class wrapping PhpProject and exposing it to the outside world via <see cref="IPhpProjectHolder.PhpProjectObj"/> property.
    /// </summary>
    public class PhpProjectHolder : IPhpProjectHolder
    {
        /// <summary>
        /// Just to fulfill "a COM type" needs. Reference of the php project.
        /// </summary>
        public object PhpProjectObj { get; set; }
    }
}
