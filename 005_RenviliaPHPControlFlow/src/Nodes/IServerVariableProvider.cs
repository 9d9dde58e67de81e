namespace Renvilia.PHP.ControlFlow.Nodes
{
    /// <summary>
    /// A variable that has a type with a provider.
    /// </summary>
    public interface IServerVariableProvider
    {
        /// <summary>
        /// The provider that describes the entries of the well-known array variable.
        /// </summary>
        IWellKnownArrayVariableProvider Provider { get; }
    }
}
