using Renvilia.PHP.WebPiFeed;

namespace Renvilia.PHP.WebPISetup
{
    internal static class ProductIdsExtensions
    {
        public static string GetString(this ProductIds productId) => productId switch
        {
            ProductIds.iis_web_server => "IIS-WebServer",
            ProductIds.IISExpress10 => "IISExpress10",
            _ => productId.ToString(),
        };
    }
}
