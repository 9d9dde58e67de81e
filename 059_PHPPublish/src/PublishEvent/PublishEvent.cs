using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.ProjectEvents;
using Renvilia.VisualStudio.ProjectEvents.UI;
using Renvilia.VisualStudio.Resources;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Publish.PublishEvent
{
    /// <summary>
    /// Represents an event triggered from outside Project Events Panel, i.e. Pre- and Post- Publish (see <see cref="PublishEventType"/>).
    /// </summary>
    /// <remarks>
    /// At this moment this class handles the "pre-deployment" and "post-deployment" events exposed by Site Publishing service.
    /// Only those events from projects owning/associated with this panel instance are involved, so all Publish events are properly
    /// assigned to the right projects for the right Project Events panel instance.
    /// </remarks>
    internal class PublishEvent : IPublishProjectEvent, IProjectEventUI
    {
        /// <summary>
        /// Gets <see cref="IProjectEventsController"/> triggering this event.
        /// </summary>
        public IProjectEventsController Controller { get; }

        /// <summary>
        /// Type of the event emitted by Site Publishing service.
        /// </summary>
        public PublishEventType EventType { get; }

        public string Identifier
        {
            get
            {
                switch (this.EventType)
                {
                    case PublishEventType.PrePublish: return PublishEventConstants.PrePublishEventId;
                    case PublishEventType.PostPublish: return PublishEventConstants.PostPublishEventId;
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        public string DisplayName
        {
            get
            {
                switch (this.EventType)
                {
                    case PublishEventType.PrePublish: return EventsTexts.EventBeforePublish;
                    case PublishEventType.PostPublish: return EventsTexts.EventAfterPublish;
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        public PublishEvent(IProjectEventsController controller, PublishEventType eventType)
        {
            // The constructor subscribes to a service-wide event, so Dispose must be called or the
            // instance stays referenced by the service.
            this.Controller = controller ?? throw new ArgumentNullException(nameof(controller));
            this.EventType = eventType;

            var publishService = PhpPublishPackage.Instance.PublishService;
            // Only PrePublish and PostPublish are supported; Identifier and DisplayName throw for
            // other values.
            switch (eventType)
            {
                case PublishEventType.PrePublish:
                    publishService.OnBeforePublish += this.OnPublishEvent;
                    break;
                case PublishEventType.PostPublish:
                    publishService.OnAfterPublish += this.OnPublishEvent;
                    break;
                default:
                    throw new ArgumentException($"Event {eventType} is invalid.", nameof(eventType));
            }
        }

        private void OnPublishEvent(object sender, PublishEventArgs e)
        {
            // The service raises this event for every project, so only the event whose project
            // hierarchy matches the controller's is handled.
            if (e.PublishableProject.VsHier == Controller.Project.GetService<IVsHierarchy>())
            {
                // Runs on the thread pool, and the publish that raised the event waits for it, so
                // its exceptions reach the publish; only bindings whose profile parameter equals
                // the published profile, ignoring case, are invoked.
                Task.Run(() =>
                    Controller.InvokeAsync(this.Identifier, binding => binding.TryGetParameter(PublishEventConstants.ProfileParameter, out var profile) && string.Equals(profile, e.ProfileName, StringComparison.InvariantCultureIgnoreCase))).GetAwaiter().GetResult();
            }
        }

        public void Dispose()
        {
            var publishService = PhpPublishPackage.Instance.PublishService;
            // Removing from both events is harmless because a handler that was never added is
            // ignored.
            publishService.OnBeforePublish -= this.OnPublishEvent;
            publishService.OnAfterPublish -= this.OnPublishEvent;
        }

        #region IProjectEventUI implementation

        ImageSource IProjectEventUI.Icon => null;

        UserControl IProjectEventUI.CreateControl(ProjectActionBinding binding) => null;

        string IProjectEventUI.GetDisplayText(ProjectActionBinding binding) => null;

        #endregion
    }
}
