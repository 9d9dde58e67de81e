using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    /// <summary>
    /// https://jetbrains.gitbooks.io/phpstorm-stubs-cache/content/REST_API/API_v1_Actions.html
    /// </summary>
    public interface ICacheWebApi
    {
        /// <summary>
        /// https://jetbrains.gitbooks.io/phpstorm-stubs-cache/content/REST_API/API_v1_Actions.html#2-check-availability-of-cache-entries-for-a-given-set-of-options
        /// </summary>
        Task<IList<StubId>> CheckAsync(string kind, IList<StubId> stubs, CancellationToken cancellation = default);

        /// <summary>
        /// https://jetbrains.gitbooks.io/phpstorm-stubs-cache/content/REST_API/API_v1_Actions.html#7-get-many-cached-blobs-by-kind
        /// </summary>
        Task<IList<(StubId stub, string value)>> GetAsync(string kind, IList<StubId> stubs, CancellationToken cancellation = default);
    }
}
