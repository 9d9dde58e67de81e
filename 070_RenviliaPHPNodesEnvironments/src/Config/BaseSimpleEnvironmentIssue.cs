/*
 * Represents an environment issue with fixed text, description and flags, plus an optional fix
 * callback. The constructor makes the CanFix flag track whether a callback was supplied,
 * overriding whatever the caller passed in flags, and TryFixAsync hands the elevated host to that
 * callback.
 */
using System;
using System.Threading.Tasks;

namespace Renvilia.PHP.Nodes.Environments.Config
{
    /// <summary>
    /// Issue instance without diagnostic logic.
    /// </summary>
    public abstract class BaseSimpleEnvironmentIssue : IEnvironmentIssue
    {
        private readonly Func<IElevatedHost, Task> _fixAsync;

        public BaseSimpleEnvironmentIssue(string text, string description, IssueFlags flags, Func<IElevatedHost, Task> fixAsync)
        {
            this.ShortText = text;
            this.Description = description;
            this.Flags = flags;
            this._fixAsync = fixAsync;

            if (_fixAsync == null)
            {
                Flags &= ~IssueFlags.CanFix;
            }
            else
            {
                Flags |= IssueFlags.CanFix;
            }
        }

        public IssueFlags Flags { get; private set; }

        public string HelpUrl { get; private set; }

        public string ShortText { get; private set; }

        public string Description { get; private set; }

        /// <summary>
        /// With no callback the exception is thrown synchronously rather than through the returned
        /// task, so callers should test CanFix first.
        /// </summary>
        public Task TryFixAsync(IElevatedHost host) => _fixAsync != null
            ? _fixAsync(host)
            : throw new InvalidOperationException("Fix is not available for the current issue.");
    }
}
