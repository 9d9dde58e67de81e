using System;

namespace Renvilia.VisualStudio.ProjectSystem.Wrappers
{
    /// <summary>
    /// The awaiter part: everything is answered by the main thread awaiter taken when the switch
    /// was asked for.
    /// </summary>
    internal partial class MainThreadAwaiterWrapper
    {
        public bool IsCompleted => _mainThreadAwaiter.IsCompleted;

        public void GetResult() => _mainThreadAwaiter.GetResult();

        public void OnCompleted(Action continuation) => _mainThreadAwaiter.OnCompleted(continuation);
    }
}
