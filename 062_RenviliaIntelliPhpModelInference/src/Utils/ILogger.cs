namespace Renvilia.IntelliPhp.ModelInference.Utils
{
    /// <summary>
    /// Receives the diagnostic messages of a model inference.
    /// </summary>
    public interface ILogger
    {
        void LogMessage(string line);
    }
}
