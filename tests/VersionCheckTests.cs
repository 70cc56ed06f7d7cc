using System.IO;
using MyInterfaces;
using Xunit;

namespace Tests
{
    public class VersionCheckTests
    {
        [Fact]
        public void NewerVersionInTheFeedIsReported()
        {
            IVersionCheck versionCheck = new VersionCheck.VersionCheck(TestSetup.FeedPath);

            Assert.True(versionCheck.NewVersionAvailable("1.0.0.0"));
            Assert.Equal("1.2.0", versionCheck.GetLatestVersionOnServer());
        }

        [Fact]
        public void EqualOrOlderFeedVersionOrNoFeedGivesFalse()
        {
            IVersionCheck versionCheck = new VersionCheck.VersionCheck(TestSetup.FeedPath);
            Assert.False(versionCheck.NewVersionAvailable("1.2.0"));
            Assert.False(versionCheck.NewVersionAvailable("1.10.0"));

            IVersionCheck noFeed = new VersionCheck.VersionCheck(Path.Combine(Path.GetTempPath(), "no_such_feed.rss"));
            Assert.False(noFeed.NewVersionAvailable("1.0.0.0"));
            Assert.Equal("", noFeed.GetLatestVersionOnServer());
        }
    }
}
