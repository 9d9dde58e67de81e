/*
 * Checks how a project event reaches its bound actions. A stub action records each parameter
 * dictionary it is given, then returns whatever its Run delegate gives. A stub controller holds
 * the bindings and actions in lists that each test fills, and keeps every exception passed to
 * LogException. The tests call InvokeAsync, GetBindings, ReplaceBinding and RemoveBindings on the
 * controller. Their assertions fix the rules: event and action ids match ignoring case, disabled
 * bindings are skipped, extra parameters override bound ones, and failures are logged and turned
 * into results.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.ProjectEvents;
using Xunit;

namespace Renvilia.Tests.ProjectEvents
{
    public class ProjectEventsTests
    {
        /// <summary>
        /// Stub action whose behaviour comes entirely from Run, so one class serves for succeeding,
        /// failing and recording actions.
        /// </summary>
        sealed class Action : IProjectAction
        {
            public string Identifier { get; init; }
            public string DisplayName => Identifier;
            public Func<Dictionary<string, string>, ProjectActionResult> Run { get; init; }
            public List<Dictionary<string, string>> Calls { get; } = new();
            public Task<ProjectActionResult> InvokeAsync(IProjectEventsController controller, Dictionary<string, string> parameters, CancellationToken ct)
            {
                // The call is recorded before Run executes, so a Run that throws still leaves its
                // parameters in Calls for the test to read.
                Calls.Add(parameters);
                return Task.FromResult(Run(parameters));
            }
        }

        /// <summary>
        /// Stub controller: bindings and actions are plain lists, and subscribing to
        /// BindingsChanged does nothing.
        /// </summary>
        sealed class Controller : IProjectEventsController
        {
            public IProject Project => null;
            public IList<ProjectActionBinding> Bindings { get; } = new List<ProjectActionBinding>();
            public IEnumerable<IProjectEvent> Events => Array.Empty<IProjectEvent>();
            public List<IProjectAction> ActionList { get; } = new();
            public IEnumerable<IProjectAction> Actions => ActionList;
            public List<Exception> Logged { get; } = new();
            public event EventHandler BindingsChanged { add { } remove { } }
            public void OnBeforeInvoke(IProjectAction action) { }
            public void LogException(object source, Exception exception) => Logged.Add(exception);
            public void HandleOutput(object source, string @string) { }
        }

        [Fact]
        public async Task AnEventRunsTheEnabledBindingsOfItsActions()
        {
            var controller = new Controller();
            var publish = new Action { Identifier = "publish", Run = _ => ProjectActionResult.Success };
            controller.ActionList.Add(publish);
            // The assertions below need this binding to be the one that runs: its event id matches
            // the save event and "PUBLISH" matches the action "publish", both ignoring case.
            controller.Bindings.Add(new ProjectActionBinding("SaveWatcher", "PUBLISH", new Dictionary<string, string> { ["filemask"] = "*.php" }));
            // Same event and action as the binding above, but disabled; the single recorded call
            // shows it was skipped.
            controller.Bindings.Add(new ProjectActionBinding("savewatcher", "publish") { Enabled = false });
            // Bound to another event, so the save event must not run it.
            controller.Bindings.Add(new ProjectActionBinding("afterbuild", "publish"));

            await controller.InvokeAsync(ProjectEventsConstants.OnSaveEventId);

            var call = Assert.Single(publish.Calls);
            // The key was stored as "filemask" and is read as "FileMask", so the dictionary given
            // to the action looks up keys ignoring case.
            Assert.Equal("*.php", call["FileMask"]);
        }

        [Fact]
        public async Task ActionResultsAndParametersFollowTheBinding()
        {
            var controller = new Controller();
            var failing = new Action { Identifier = "cmd", Run = _ => throw new InvalidOperationException("boom") };
            controller.ActionList.Add(failing);
            var binding = new ProjectActionBinding("clean", "cmd", new Dictionary<string, string> { ["files"] = "a.php" });

            // The exception thrown by Run does not propagate: the invocation returns Failure and
            // passes the exception to LogException.
            Assert.Equal(ProjectActionResult.Failure, await controller.InvokeAsync(binding, new[] { new KeyValuePair<string, string>("files", "b.php") }));
            // The extra "files" value replaces the bound one in the call.
            Assert.Equal("b.php", failing.Calls[0]["files"]);
            // The binding's own dictionary still holds the bound value, so the override is not
            // written back into it.
            Assert.Equal("a.php", binding.Parameters["files"]);
            Assert.Equal("boom", Assert.Single(controller.Logged).Message);

            // A binding whose action id matches no registered action gives NoAction rather than
            // failing.
            Assert.Equal(ProjectActionResult.NoAction, await controller.InvokeAsync(new ProjectActionBinding("clean", "unknown")));
        }

        [Fact]
        public async Task AdditionalParametersReplaceBoundOnesIgnoringCase()
        {
            var controller = new Controller();
            var publish = new Action { Identifier = "publish", Run = _ => ProjectActionResult.Success };
            controller.ActionList.Add(publish);
            var binding = new ProjectActionBinding("afterbuild", "publish", new Dictionary<string, string> { ["ProfileName"] = "live", ["Files"] = "a.php" });

            await controller.InvokeAsync(binding, new[] { new KeyValuePair<string, string>("files", "b.php") });

            var call = Assert.Single(publish.Calls);
            // "Files" and "files" collapse into one key, so the call holds two entries, not three.
            Assert.Equal(2, call.Count);
            Assert.Equal("b.php", call["files"]);
            Assert.Equal("live", call["profilename"]);
        }

        [Fact]
        public void BindingsAreQueriedReplacedAndRemovedByEventAndAction()
        {
            var controller = new Controller();
            var first = new ProjectActionBinding("filewatcher", "cmd");
            controller.Bindings.Add(first);
            controller.Bindings.Add(new ProjectActionBinding("filewatcher", "publish") { Enabled = false });
            controller.Bindings.Add(new ProjectActionBinding("clean", "cmd"));

            // Only the enabled "filewatcher" binding is returned; the event id is matched ignoring
            // case.
            Assert.Single(controller.GetBindings("FileWatcher"));
            // With disabled: true both "filewatcher" bindings come back.
            Assert.Equal(2, new List<ProjectActionBinding>(controller.GetBindings("filewatcher", disabled: true)).Count);

            var replacement = new ProjectActionBinding("filewatcher", "publish");
            Assert.True(controller.ReplaceBinding(first, replacement));
            // After the first replacement, first is no longer in the list, so a second attempt
            // finds nothing and returns false.
            Assert.False(controller.ReplaceBinding(first, replacement));

            // Both the replacement and the disabled binding name "publish", so two are removed and
            // the count is returned.
            Assert.Equal(2, controller.RemoveBindings(actionId: "publish"));
            Assert.Equal("clean", Assert.Single(controller.Bindings).EventId);
        }
    }
}
