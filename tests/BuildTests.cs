using Xunit;

namespace MailWasherPro.Tests
{
    public class BuildTests
    {
        [Fact]
        public void TestHostRuns()
        {
            Assert.True(true);
        }
    }
}
