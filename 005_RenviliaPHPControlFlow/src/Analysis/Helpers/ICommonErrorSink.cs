using Renvilia.PHP.ControlFlow.Analysis.Errors;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    /// <summary>
    /// Callers can check IsEnabled before building an error, so no work is done when errors would
    /// be ignored.
    /// </summary>
    internal interface ICommonErrorSink
    {
        /// <summary>
        /// Determines whether any error reported to this sink is supposed to have an effect. Otherwise avoid performing useless calculating.
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// Adds an error to a list.
        /// </summary>
        CommonError Add(CommonError err);
    }
}
