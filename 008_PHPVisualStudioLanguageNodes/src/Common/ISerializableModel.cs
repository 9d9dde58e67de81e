using Razor = Renvilia.PHP.Manual.Model;

namespace PHP.VisualStudio.Language.Nodes.Common
{
    /// <summary>
    /// Gets a serializable value describing the node.
    /// </summary>
    /// <typeparam name="TModel"></typeparam>
    public interface ISerializableModel<TModel> where TModel : Razor.Member
    {
        /// <summary>
        /// Gets a serializable value describing the node.
        /// </summary>
        /// <returns></returns>
        TModel Serialize();
    }
}
