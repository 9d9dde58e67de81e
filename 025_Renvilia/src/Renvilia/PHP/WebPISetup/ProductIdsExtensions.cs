/*
 * Turns a product enum into the id string the feed expects: two members map to explicit ids, and
 * all others use their enum names.
 */
using Renvilia.PHP.WebPiFeed;

namespace Renvilia.PHP.WebPISetup
{
    internal static class ProductIdsExtensions
    {
        public static string GetString(this WebPiFeed.ProductIds productId) => productId switch
        {
            WebPiFeed.ProductIds.iis_web_server => "IIS-WebServer",
            WebPiFeed.ProductIds.IISExpress10 => "IISExpress10",
            _ => productId.ToString(),
        };
    }
}
