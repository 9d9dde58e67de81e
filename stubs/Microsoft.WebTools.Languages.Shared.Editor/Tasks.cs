// Stand-in: idle-time actions of the web tools' shared editor library; only the members that the parts
// call.
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace Microsoft.WebTools.Languages.Shared.Editor.Tasks
{
    /// <summary>
    /// Runs an action on the calling (UI) thread once it has been idle for a delay. A later action
    /// with the same tag replaces one still waiting, so bursts of changes run it once.
    /// </summary>
    public static class IdleTimeAction
    {
        private static readonly Dictionary<object, DispatcherTimer> s_pending = new Dictionary<object, DispatcherTimer>();

        public static void Create(Action action, int delayMilliseconds, object tag)
        {
            if (s_pending.TryGetValue(tag, out var previous))
            {
                previous.Stop();
                s_pending.Remove(tag);
            }
            var timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle)
            {
                Interval = TimeSpan.FromMilliseconds(delayMilliseconds),
            };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                if (s_pending.TryGetValue(tag, out var current) && current == timer)
                {
                    s_pending.Remove(tag);
                }
                action();
            };
            s_pending[tag] = timer;
            timer.Start();
        }
    }
}
