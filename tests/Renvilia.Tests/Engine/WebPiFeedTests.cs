/*
 * Checks two feed lookups: the Xdebug version chosen for a product's PHP version, and the install
 * path built from a product's PHP version and server. Two namespaces with the same type names are
 * tested, the second one through the Feed alias.
 */
using System;
using Renvilia.PHP.WebPISetup;
using Xunit;
using Feed = Renvilia.PHP.WebPiFeed;

namespace Renvilia.Tests.Engine
{
    public class WebPiFeedTests
    {
        [Fact]
        public void XdebugVersionFollowsThePhpVersionOfAnyPackage()
        {
            // An Xdebug package and a PHP package of the same PHP version must give the same
            // Xdebug version. A bare version flag such as v54 works as well.
            Assert.Equal(new Version(3, 0, 3), WebPIRenviliaFeed.GetSupportedXdebugVersionForPHP((ProductIdFlags)ProductIds.XDebugForPHP74x64));
            Assert.Equal(new Version(3, 0, 3), WebPIRenviliaFeed.GetSupportedXdebugVersionForPHP((ProductIdFlags)ProductIds.PHP74x64ForIISExpress));
            Assert.Equal(new Version(2, 4, 1), WebPIRenviliaFeed.GetSupportedXdebugVersionForPHP(ProductIdFlags.v54));
        }

        [Fact]
        public void FeedInstallPathFollowsProductVersionAndServer()
        {
            Assert.EndsWith(@"\IIS Express\PHP\v7.4\php-cgi.exe", Feed.WebPIRenviliaFeed.GetProductInstalledPath((Feed.ProductIdFlags)Feed.ProductIds._PHP74x64ForIISExpress));
            string xdebug = Feed.WebPIRenviliaFeed.GetProductInstalledPath((Feed.ProductIdFlags)Feed.ProductIds.XDebugForPHP85x64);
            Assert.EndsWith(@"\PHP\v8.5\ext\php_xdebug.dll", xdebug);
            Assert.DoesNotContain("IIS Express", xdebug);
            // A product with no PHP version to place, such as IIS itself, is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => Feed.WebPIRenviliaFeed.GetProductInstalledPath((Feed.ProductIdFlags)Feed.ProductIds.IIS));
        }
    }
}
