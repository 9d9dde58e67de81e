using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.ProjectEvents
{
    /// <summary>
    /// Represents a binding between an event and an action that can be invoked when the event occurs.
    /// </summary>
    public class ProjectActionBinding
    {
        /// <summary>
        /// ID of the associated event (e.g., "publish:before")
        /// </summary>
        public string EventId { get; }

        /// <summary>
        /// ID of the action to be executed (e.g., "publish:upload")
        /// </summary>
        public string ActionId { get; }

        /// <summary>
        /// Whether bind is enabled, defaults to <c>true</c>.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Configurable named parameters a user can provide so the user can adjust the action behavior.
        /// </summary>
        /// <remarks>Parameters are case insensitive.</remarks>
        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        public ProjectActionBinding(string eventId, string actionId, IEnumerable<KeyValuePair<string, string>> parameters = null)
        {
            // Null IDs become empty strings and surrounding spaces are removed, so they compare
            // equal to trimmed lookups.
            EventId = (eventId ?? string.Empty).Trim();
            ActionId = (actionId ?? string.Empty).Trim();

            if (parameters != null)
            {
                foreach (var pair in parameters)
                {
                    // A later pair with the same key, ignoring case, overwrites an earlier one. A
                    // null key throws.
                    Parameters[pair.Key] = pair.Value;
                }
            }
        }
    }

    /// <summary>
    /// Provides known IDs of events and actions.
    /// </summary>
    public static class ProjectEventsConstants
    {
        public static string PublishActionId => "publish";
        public static string CmdActionId => "cmd";

        public static string FileMaskParameter => "filemask";

        /// <summary>
        /// Unlike the members above, these are settable fields, so any code can change the
        /// parameter names.
        /// </summary>
        public static string ProfileParameter = "profilename";
        public static string FilesParameter = "files";

        /// <summary>
        /// Invoked when any file is about to be saved, if the file is among project files (opened project indexed files).
        /// It carries the list of files in parameter "files".
        /// </summary>
        public static string OnSaveEventId { get; } = "savewatcher";
        /// <summary>
        /// Lookups compare IDs ignoring case, so these values need to differ by more than case.
        /// </summary>
        public static string OnFileChangeEventId { get; } = "filewatcher";

        public static string OnAfterBuildEventId { get; } = "afterbuild";

        public static string OnProjectOpenedEventId { get; } = "projectopened";

        public static string OnAfterCleanEventId { get; } = "clean";
    }

    /// <summary>
    /// Auxiliary methods and controller extensions.
    /// </summary>
    public static class ProjectEventsExtensions
    {
        /// <summary>
        /// Invokes the event to process registered bindings.
        /// </summary>
        public static Task InvokeAsync(this IProjectEventsController controller, IProjectEvent e, CancellationToken cancellation = default)
        {
            // Passes no predicate, so every enabled binding whose event ID matches is invoked.
            return InvokeAsync(controller, e.Identifier, null, cancellation);
        }

        /// <summary>
        /// Invokes the event to process registered bindings.
        /// </summary>
        public static async Task InvokeAsync(
            this IProjectEventsController controller,
            string eventId,
            Func<ProjectActionBinding, bool> predicate = null,
            CancellationToken cancellation = default)
        {
            // gather bindings which are matching given event
            var bindings = controller.Bindings;
            // Reads Count on every pass, so a binding added or removed by an action during the
            // loop changes which bindings run. Actions run one after another, each awaited before
            // the next begins.
            for (int i = 0; i < bindings.Count; i++)
            {
                // Checked before each binding, so cancellation stops the remaining bindings but
                // not an action already awaited.
                cancellation.ThrowIfCancellationRequested();

                var binding = bindings[i];
                if (binding != null && binding.Enabled && string.Equals(binding.EventId, eventId, StringComparison.InvariantCultureIgnoreCase))
                {
                    // A null predicate accepts every matching binding.
                    if (predicate?.Invoke(binding) ?? true)
                    {
                        // check the action exists and invoke with given parameters
                        await controller.InvokeAsync(binding, null, cancellation);
                    }
                }
            }
        }

        /// <summary>
        /// Invokes the <c>action</c> associated with binding if present, otherwise does nothing.
        /// </summary>
        public static async Task<ProjectActionResult> InvokeAsync(this IProjectEventsController controller, ProjectActionBinding binding, IList<KeyValuePair<string, string>> additionalParameters = null, CancellationToken cancellation = default)
        {
            // An action ID that matches no available action gives NoAction rather than an error.
            // When IDs differ only by case, the first action listed wins.
            var action = controller.Actions.FirstOrDefault(a => string.Equals(a.Identifier, binding.ActionId, StringComparison.InvariantCultureIgnoreCase));
            if (action != null)
            {
                // get parameters
                var parameters = binding.Parameters;
                if (additionalParameters != null && additionalParameters.Count != 0)
                {
                    // The copy keeps the binding's own parameters unchanged, and their
                    // case-insensitive comparer, so a key differing only in case overwrites the
                    // bound one. With no additional parameters, the binding's dictionary itself
                    // reaches the action.
                    parameters = new Dictionary<string, string>(parameters, parameters.Comparer); // copy bound params
                    for (int i = 0; i < additionalParameters.Count; i++)
                    {
                        var kvp = additionalParameters[i];
                        // A later pair with the same key replaces an earlier or bound value.
                        parameters[kvp.Key] = kvp.Value;
                    }
                }

                // invoke the action:
                return await controller.InvokeAsync(action, parameters, cancellation);
            }

            return ProjectActionResult.NoAction;
        }

        /// <summary>
        /// Invokes an action by instance.
        /// </summary>
        public static async Task<ProjectActionResult> InvokeAsync(this IProjectEventsController controller, IProjectAction action, Dictionary<string, string> parameters, CancellationToken cancellation = default)
        {
            // A failing notification must not stop the action from running.
            try
            {
                // notify
                controller.OnBeforeInvoke(action);
            }
            catch
            {
                // ignore
            }

            // Any exception the action throws, cancellation included, is logged and reported as
            // Failure, so callers never see it thrown. Canceled is returned only when the action
            // returns it itself.
            try
            {
                // invoke the action and handle exceptions:
                return await action.InvokeAsync(controller, parameters, cancellation);
            }
            catch (Exception ex)
            {
                controller.LogException(action, ex);
                return ProjectActionResult.Failure;
            }
        }

        /// <summary>
        /// Gets the parameter value by case insensitive comparison.
        /// </summary>
        public static bool TryGetParameter(this ProjectActionBinding binding, string parameter, out string value)
        {
            value = null;
            // Gives false with a null value for a null parameter name or a null binding, instead
            // of throwing.
            return parameter != null && binding != null && binding.Parameters != null && binding.Parameters.TryGetValue(parameter, out value);
        }

        /// <summary>
        /// Gets bindings matching specified criteria.
        /// For enabled-only bindings, <paramref name="disabled"/> should be <c>false</c>.
        /// </summary>
        public static IEnumerable<ProjectActionBinding> GetBindings(this IProjectEventsController controller, string eventId = null, string actionId = null, bool disabled = false)
        {
            // Unlike event invocation, a null entry in Bindings throws here. The results are
            // produced lazily, so changing Bindings while enumerating can skip entries or throw on
            // an index.
            var bindings = controller.Bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                var binding = bindings[i];
                if (binding.Enabled || disabled)
                {
                    // A null event or action ID means no filter on that ID.
                    if (eventId == null || string.Equals(binding.EventId, eventId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (actionId == null || string.Equals(binding.ActionId, actionId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            yield return binding;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces existing binding with a new one.
        /// </summary>
        /// <returns>Whether binding has been replaced.</returns>
        public static bool ReplaceBinding(this IProjectEventsController controller, ProjectActionBinding oldbinding, ProjectActionBinding newbinding)
        {
            var bindings = controller.Bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                // A binding with equal IDs and parameters but a different instance is not matched.
                // Only the first occurrence is replaced.
                if (bindings[i] == oldbinding) // reference equality
                {
                    // The null check runs only after a match, so a null new binding with no match
                    // returns false without throwing.
                    bindings[i] = newbinding ?? throw new ArgumentNullException(nameof(newbinding));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes all bindings with given <paramref name="eventId"/> and optional <paramref name="actionId"/>.
        /// </summary>
        /// <returns>Number of bindings removed.</returns>
        public static int RemoveBindings(this IProjectEventsController controller, string eventId = null, string actionId = null, Func<ProjectActionBinding, bool> predicate = null)
        {
            int removed = 0;

            var bindings = controller.Bindings;
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = bindings.Count - 1; i >= 0; i--)
            {
                var binding = bindings[i];
                // Disabled bindings are removed as well. With no event ID, action ID or predicate,
                // every binding is removed.
                if (eventId == null || string.Equals(binding.EventId, eventId, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (actionId == null || string.Equals(binding.ActionId, actionId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (predicate == null || predicate(binding))
                        {
                            bindings.RemoveAt(i);
                            removed++;
                        }
                    }
                }
            }

            return removed;
        }
    }
}
