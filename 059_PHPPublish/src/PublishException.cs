using System;

namespace PHP.Publish
{
    /// <summary>
    /// A publish operation cannot go on; the message is shown to the user.
    /// </summary>
    internal sealed class PublishException : Exception
    {
        public PublishException(string message)
            : base(message)
        {
        }
    }
}
