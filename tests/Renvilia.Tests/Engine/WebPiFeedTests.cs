using System;
using Renvilia.PHP.WebPISetup;
using Xunit;

namespace Renvilia.Tests.Engine
{
    public class WebPiFeedTests
    {
        [Fact]
        public void XdebugVersionFollowsThePhpVersionOfAnyPackage()
        {
            Assert.Equal(new Version(3, 0, 3), WebPIRenviliaFeed.GetSupportedXdebugVersionForPHP((ProductIdFlags)ProductIds.XDebugForPHP74x64));
            Assert.Equal(new Version(3, 0, 3), WebPIRenviliaFeed.GetSupportedXdebugVersionForPHP((ProductIdFlags)ProductIds.PHP74x64ForIISExpress));
            Assert.Equal(new Version(2, 4, 1), WebPIRenviliaFeed.GetSupportedXdebugVersionForPHP(ProductIdFlags.v54));
        }
    }
}
