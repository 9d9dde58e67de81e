namespace Renvilia.PHP.Errors
{
    /// <summary>
    /// Receives the errors found while reading a source.
    /// </summary>
    /// <typeparam name="TLoc">Type of the error location.</typeparam>
    public interface IErrorSink<in TLoc>
    {
        /// <summary>
        /// Reports error <paramref name="info"/> at <paramref name="span"/>, with the arguments of its message.
        /// </summary>
        void Error(TLoc span, ErrorInfo info, params string[] argsOpt);
    }
}
