using System;

namespace Renvilia.PHP.Config.IISExpress
{
    /// <summary>
    /// A configuration error with the resource id of its message, so callers can tell errors apart.
    /// </summary>
    public sealed class PhpConfigurationException : ApplicationException
    {
        /// <summary>
        /// Resource id of the message shown to the user.
        /// </summary>
        public string Id { get; }

        public PhpConfigurationException(string id, string message, Exception innerException)
            : base(message, innerException)
        {
            Id = id;
        }
    }
}
