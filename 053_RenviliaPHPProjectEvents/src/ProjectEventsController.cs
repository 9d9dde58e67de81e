using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.ProjectEvents
{
    /// <summary>
    /// Action result.
    /// </summary>
    public enum ProjectActionResult
    {
        /// <summary>
        /// Success is zero, so a default value of this type means success.
        /// </summary>
        Success = 0,
        Failure,
        /// <summary>
        /// Returned when a binding names an action ID that no available action has.
        /// </summary>
        NoAction,
        Canceled,
        /// <summary>
        /// Returned when the action has no command to run.
        /// </summary>
        EmptyCommand,
        /// <summary>
        /// Returned when the binding lacks a parameter that the action needs.
        /// </summary>
        InvalidParameters,
    }

    /// <summary>
    /// User provided actions configuration.
    /// </summary>
    public interface IProjectEventsController
    {
        IProject Project { get; }

        // user actions
        IList<ProjectActionBinding> Bindings { get; }

        /// <summary>
        /// Enumeration of supported action events.
        /// </summary>
        IEnumerable<IProjectEvent> Events { get; }

        /// <summary>
        /// Enumeration of available actions.
        /// </summary>
        IEnumerable<IProjectAction> Actions { get; }

        /// <summary>
        /// Raised when binding changes, so UI reflects current project bindings.
        /// </summary>
        event EventHandler BindingsChanged;

        // result callbacks

        void OnBeforeInvoke(IProjectAction action);

        /// <summary>
        /// Receives exceptions thrown by actions, with the action passed as the source.
        /// </summary>
        void LogException(object source, Exception exception);

        void HandleOutput(object source, string @string);
    }

    /// <summary>
    /// Implements binding between actions and events.
    /// Actions perform operations when applicable event happens, e.g. publishing file to a ftp server before build.
    /// </summary>
    public interface IProjectEventsControllerProvider
    {
        /// <summary>
        /// Gets associated instance for given project. Creates and stores it if not present.
        /// </summary>
        IProjectEventsController GetOrCreate(IProject project);
    }

    /// <summary>
    /// Provides an ability to invoke action.
    /// </summary>
    public interface IProjectAction
    {
        string Identifier { get; }

        string DisplayName { get; }

        /// <summary>
        /// Exceptions thrown here are caught by the invoking extension method, logged and turned
        /// into Failure. The dictionary given may be the binding's own parameter dictionary.
        /// </summary>
        Task<ProjectActionResult> InvokeAsync(IProjectEventsController controller, Dictionary<string, string> parameters, CancellationToken ct);
    }

    /// <summary>
    /// Provides available actions.
    /// </summary>
    public interface IProjectActionsProvider
    {
        /// <summary>
        /// Provide available actions. The actions may be invoked by events.
        /// </summary>
        IEnumerable<IProjectAction> GetActions(IProjectEventsController controller);
    }

    /// <summary>
    /// Defines an event dispatched in context of its project.
    /// </summary>
    public interface IProjectEvent : IDisposable
    {
        string Identifier { get; }

        string DisplayName { get; }
    }

    /// <summary>
    /// Makes an access to available events to project controller.
    /// </summary>
    public interface IProjectEventsProvider
    {
        /// <summary>
        /// Provides available events.
        /// </summary>
        IEnumerable<IProjectEvent> CreateEvents(IProjectEventsController controller);
    }
}
