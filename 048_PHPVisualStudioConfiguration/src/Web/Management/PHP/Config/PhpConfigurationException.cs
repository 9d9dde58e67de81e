using System;

namespace Web.Management.PHP.Config
{
    /// <summary>
    /// Carries the resource id of the message as well as its text, so callers can tell errors
    /// apart.
    /// </summary>
    public sealed class PhpConfigurationException : ApplicationException
    {
        private string _id;
        public string Id { get { return _id; } }	// String id of the message to display to the user

        public PhpConfigurationException(string id, string message)
            :base(message)
        {
            _id = id;
        }
    }
}
