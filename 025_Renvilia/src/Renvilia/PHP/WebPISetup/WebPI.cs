/*
 * Installs one feed product by mapping its enum to a feed id string. It then passes that id, with
 * a fixed feed URL, to WebPIHelper.
 */
using System.Threading.Tasks;
using Renvilia.PHP.WebPiFeed;
using Renvilia.PHP.Nodes.Environments;

namespace Renvilia.PHP.WebPISetup
{
    public static class WebPI
    {
        /// <summary>
        /// The flags value is cast straight to ProductIds by its number, with no check that it
        /// names one product.
        /// </summary>
        public static Task<WebPiCmdReturnCodes> InstallProductFromWebPIAsync(IElevatedHost host, WebPiFeed.ProductIdFlags productId, string logPath, IWebPILogger logger)
            => InstallProductFromWebPIAsync(host, (WebPiFeed.ProductIds)productId, logPath, logger);

        public static async Task<WebPiCmdReturnCodes> InstallProductFromWebPIAsync(IElevatedHost host, WebPiFeed.ProductIds productId, string logPath, IWebPILogger logger)
        {
            string command = "https://api.webpi-feeds.example/webpi/3.13.1/webproducts.xml";

            return await WebPIHelper.InstallProductFromWebPIAsync(host, command, productId.GetString(), logPath, logger);
        }
    }
}
