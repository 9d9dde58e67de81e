using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PHP.VisualStudio.Language.Editor.ComposeLens
{
    /// <summary>
    /// Adds compose items for a context; exported through MEF.
    /// </summary>
    public interface IComposeContentProvider
    {
        /// <summary>
        /// Adds the items to <paramref name="result"/>; true when it added any.
        /// </summary>
        Task<bool> TryComposeAsync(IComposeContext context, List<ComposeItem> result, CancellationToken cancellation);
    }
}
