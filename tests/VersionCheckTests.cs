/*
 * Checks the version comparison against the feed file shipped with the tests and against rewritten
 * copies of it.
 */
using System;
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

            // Parts are numbers: 1.10.0 is later than 1.9.0.
            String feed = Path.Combine(Path.GetTempPath(), "versioninfo_" + Guid.NewGuid().ToString("N") + ".rss");
            // Only the version text that ends a path element is swapped, giving a feed whose
            // newest entry has a two-digit minor part; a text comparison would rank it below
            // 1.9.0.
            File.WriteAllText(feed, File.ReadAllText(TestSetup.FeedPath).Replace("/1.2.0<", "/1.9.0<").Replace("/1.0.0<", "/1.10.0<"));
            IVersionCheck twoDigitMinor = new VersionCheck.VersionCheck(feed);
            Assert.True(twoDigitMinor.NewVersionAvailable("1.9.0"));
            Assert.Equal("1.10.0", twoDigitMinor.GetLatestVersionOnServer());
        }

        [Fact]
        public void EqualOrOlderFeedVersionOrNoFeedGivesFalse()
        {
            IVersionCheck versionCheck = new VersionCheck.VersionCheck(TestSetup.FeedPath);
            Assert.False(versionCheck.NewVersionAvailable("1.2.0"));
            // 1.10.0 installed against a feed whose newest is 1.2.0: the minor part 10 beats 2, so
            // no update is reported.
            Assert.False(versionCheck.NewVersionAvailable("1.10.0"));

            IVersionCheck noFeed = new VersionCheck.VersionCheck(Path.Combine(Path.GetTempPath(), "no_such_feed.rss"));
            // A missing feed is not an error: it reports no update and no version.
            Assert.False(noFeed.NewVersionAvailable("1.0.0.0"));
            Assert.Equal("", noFeed.GetLatestVersionOnServer());
        }
    }
}
