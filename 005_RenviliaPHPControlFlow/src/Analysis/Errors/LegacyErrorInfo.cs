namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// An <see cref="ErrorInfo"/> made from an error of the syntax layer (<see cref="Renvilia.PHP.Errors.ErrorInfo"/>):
    /// same id and format string, the severity mapped.
    /// </summary>
    internal sealed class LegacyErrorInfo : ErrorInfo
    {
        readonly Renvilia.PHP.Errors.ErrorInfo _legacy;

        public LegacyErrorInfo(Renvilia.PHP.Errors.ErrorInfo legacy, string key)
            : base(legacy.Id, string.IsNullOrEmpty(key) ? legacy.GetType().Name + legacy.Id : key, ToSeverity(legacy.Severity), ErrorGroup.None)
        {
            _legacy = legacy;
        }

        /// <summary>
        /// The localized format string if the resources have one for the key, otherwise the syntax layer's.
        /// </summary>
        public override string FormatString => FormatStringResourceManager?.GetString(_key) ?? _legacy.FormatString;

        static ErrorSeverity ToSeverity(Renvilia.PHP.Errors.ErrorSeverity severity)
        {
            switch (severity)
            {
                case Renvilia.PHP.Errors.ErrorSeverity.Information: return ErrorSeverity.Message;
                case Renvilia.PHP.Errors.ErrorSeverity.Warning: return ErrorSeverity.Warning;
                case Renvilia.PHP.Errors.ErrorSeverity.FatalError: return ErrorSeverity.FatalError;
                default: return ErrorSeverity.Error;
            }
        }
    }
}
