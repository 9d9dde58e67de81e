/*
 * Treats an empty binding host header as localhost; any other value, including null, is returned
 * unchanged.
 */
namespace Renvilia.PHP.Nodes.Environments.IIS
{
    internal static class Utils
    {
        public static string NormalizeBindingHost(string hostHeader)
        {
            if (hostHeader == string.Empty) hostHeader = "localhost";
            return hostHeader;
        }
    }
}
