using Renvilia.PHP.ProjectEvents;

namespace PHP.Publish.PublishEvent
{
    /// <summary>
    /// Set of Keys related to Publishing service (<see cref="IPublishProjectEvent"/>) and the corresponding event handler
    /// (called directly from Project Events infrastructure).
    /// </summary>
    public class PublishEventConstants
    {
        /// <summary>
        /// Identifier of &quot;Pre-Publish&quot; event exposed by Publish service.
        /// </summary>
        public static string PrePublishEventId => "prepublish";

        /// <summary>
        /// Identifier of &quot;Post-Publish&quot; event exposed by Publish service.
        /// </summary>
        public static string PostPublishEventId => "afterpublish";

        /// <summary>
        /// The identifier of Publish action.
        /// </summary>
        public static string PublishActionId => ProjectEventsConstants.PublishActionId;

        /// <summary>
        /// Gets the key of parameter with Publishing profile name.
        /// </summary>
        public static string ProfileParameter => ProjectEventsConstants.ProfileParameter;
    }
}
