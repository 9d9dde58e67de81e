using System;
using Renvilia.PHP.ProjectEvents;

namespace PHP.Publish.PublishEvent
{
    /// <summary>
    /// Events raised by the publish service around a publish.
    /// </summary>
    public enum PublishEventType
    {
        PrePublish,
        PostPublish,
    }

    /// <summary>
    /// Project event raised by the publish service rather than by the user.
    /// </summary>
    public interface IPublishProjectEvent : IProjectEvent
    {
        PublishEventType EventType { get; }
    }

    /// <summary>
    /// Arguments of the service's OnBeforePublish and OnAfterPublish events.
    /// </summary>
    public class PublishEventArgs : EventArgs
    {
        public IPhpPublishableProject PublishableProject { get; }

        public string ProfileName { get; }

        public PublishEventArgs(IPhpPublishableProject publishableProject, string profileName)
        {
            this.PublishableProject = publishableProject;
            this.ProfileName = profileName;
        }
    }
}
