using System;
using Microsoft.VisualStudio.Text.Editor;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Raises events while the IDE is idle (the package service, or one per view).
    /// </summary>
    internal interface IIdleHandlerService
    {
        /// <summary>Raised first on idle time.</summary>
        event EventHandler<IdleEventArgs> OnIdleHighPriority;

        /// <summary>Raised on idle time.</summary>
        event EventHandler<IdleEventArgs> OnIdle;

        /// <summary>The idle events of one view.</summary>
        IIdleHandlerService GetIdleForView(ITextView view);

        /// <summary>Runs <paramref name="action"/> once, the next time the IDE is idle.</summary>
        void InvokeOnceOnIdle(Action action);
    }
}
