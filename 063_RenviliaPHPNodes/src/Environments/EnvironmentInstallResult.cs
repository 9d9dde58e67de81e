/*
 * A fieldless install result whose default value stands for success.
 */
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Nodes.Environments
{
    public struct EnvironmentInstallResult
    {
        /// <summary>
        /// Every read returns a fresh default instance.
        /// </summary>
        public static EnvironmentInstallResult Ok => default;
    }
}
