using System;

namespace Renvilia.VisualStudio.ProjectSystem
{
    static class ExceptionExtensions
    {
        /// <summary>
        /// Flatten <see cref="AggregateException"/> to its inner exception. Does not find inner values for arbitrary exceptions.
        /// </summary>
        public static Exception Flatten(this Exception ex)
        {
            var aggregate = ex as AggregateException;
            if (aggregate != null)
            {
                // Nested aggregates are flattened and only the first inner exception is returned.
                return aggregate.Flatten().InnerException;
            }

            return ex;
        }

        /// <summary>
        /// Gets root <see cref="Exception.Message"/> and its inner exception message.
        /// </summary>
        public static string GetAggregateMessage(this Exception ex)
        {
            ex = ex.Flatten();

            // For an aggregate wrapping an exception "a" whose inner exception is "b", the result
            // is "a b".
            var result = ex.Message;

            if (ex.InnerException != null)
            {
                result += " ";
                result += ex.InnerException.Message;
            }

            return result;
        }

        public static string GetMessageFromException(this Exception ex)
        {
            string message = null;

            AggregateException aggregate = ex as AggregateException;
            if (aggregate != null)
            {
                // All flattened inner messages are joined by spaces, so "x" and "y" give "x y".
                // Their own inner messages are ignored. An aggregate with no inner exceptions
                // yields null.
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                {
                    if (message == null)
                    {
                        message = inner.Message;
                    }
                    else
                    {
                        message += " ";
                        message += inner.Message;
                    }
                }

                return message;
            }

            // Only one level of inner message is appended.
            message = ex.Message;

            if (ex.InnerException != null)
            {
                message += " ";
                message += ex.InnerException.Message;
            }

            return message;
        }

        /// <summary>
        /// Records a failure of a debug target provider in the feedback log, with the messages of
        /// the exception and its inner one; the caller rethrows it.
        /// </summary>
        public static void HandlerExceptionFromLaunchDebugTargetProvider(this Exception ex)
        {
            Renvilia.VisualStudio.Shell.Services.IFeedbackService?.LogEntry(true, "LaunchDebugTargetProvider", ex.GetAggregateMessage());
        }
    }
}
