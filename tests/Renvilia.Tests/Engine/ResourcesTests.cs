/*
 * Checks that one resource string reads the same through its generated property and through the
 * resource manager by key.
 */
using Renvilia.VisualStudio.Resources;
using Xunit;

namespace Renvilia.Tests.Engine
{
    public class ResourcesTests
    {
        [Fact]
        public void AStringLoadsByItsKey()
        {
            Assert.Equal("Problem with your PHP code in this file", Issues.IssuesDefaultTitle);
            Assert.Equal(Issues.IssuesDefaultTitle, Issues.ResourceManager.GetString("IssuesDefaultTitle"));
        }
    }
}
