namespace Renvilia.PHP.CodeSense.Completion
{
    /// <summary>
    /// Resolves the nodes bound to a code sense context (marker; the resolvers are static).
    /// </summary>
    public interface INodeResolver
    {
    }

    /// <summary>
    /// Provides completion nodes for a code sense context (marker; the providers are static).
    /// </summary>
    public interface INodeCompletion : INodeResolver
    {
    }
}
