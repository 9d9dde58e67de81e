using System;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Runs code of the extension so that its exceptions are reported to the feedback service instead of reaching the IDE.
    /// </summary>
    public sealed class GuardedOperations
    {
        /// <summary>
        /// The one instance.
        /// </summary>
        public static GuardedOperations Singleton { get; } = new GuardedOperations();

        GuardedOperations()
        {
        }

        /// <summary>
        /// Reports <paramref name="ex"/> raised by <paramref name="source"/> (an object, or the name of the reporting component).
        /// </summary>
        public void HandleException(object source, Exception ex)
        {
            if (ex == null)
            {
                return;
            }

            var name = source as string ?? source?.GetType().FullName ?? nameof(GuardedOperations);

            try
            {
                Services.IFeedbackService?.LogException(name, ex);
            }
            catch
            {
                // the report itself must not throw
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/>, reporting its exception.
        /// </summary>
        public static void Call(object owner, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Singleton.HandleException(owner, ex);
            }
        }

        /// <summary>
        /// Runs <paramref name="func"/>, reporting its exception; then <paramref name="defaultValue"/> is returned.
        /// </summary>
        public static T Call<T>(object owner, Func<T> func, T defaultValue = default)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                Singleton.HandleException(owner, ex);
                return defaultValue;
            }
        }

        /// <summary>
        /// Awaits <paramref name="func"/>, reporting its exception.
        /// </summary>
        public static async Task CallAsync(object owner, Func<Task> func)
        {
            try
            {
                await func();
            }
            catch (Exception ex)
            {
                Singleton.HandleException(owner, ex);
            }
        }

        /// <summary>
        /// Raises the event for each handler on its own, so a failing handler is reported and the others still run.
        /// </summary>
        public static void RaiseEvent(object sender, EventHandler handlers)
        {
            if (handlers == null)
            {
                return;
            }

            foreach (EventHandler handler in handlers.GetInvocationList())
            {
                Call(handler.Target ?? sender, () => handler(sender, EventArgs.Empty));
            }
        }

        /// <summary>
        /// Raises the event for each handler on its own, so a failing handler is reported and the others still run.
        /// </summary>
        public static void RaiseEvent<TArgs>(object sender, EventHandler<TArgs> handlers, TArgs args)
        {
            if (handlers == null)
            {
                return;
            }

            foreach (EventHandler<TArgs> handler in handlers.GetInvocationList())
            {
                Call(handler.Target ?? sender, () => handler(sender, args));
            }
        }
    }
}
