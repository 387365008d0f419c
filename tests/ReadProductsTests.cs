/*
 * Tests ReadProducts on ukcinstall XML. Every getter answers for the first Product entry, and
 * CreateUkcInstallFile writes a copy that puts the entry with the named short name first. A
 * rewrite with no source file fails and leaves the target as it was.
 */
using Xunit;

namespace Ixvera.Stushd.InstallService.Tests
{
    public class ReadProductsTests : FreshDirectory
    {
        [Fact]
        public void AnswersForTheFirstEntryAndRewritesWithTheRuEntryFirst()
        {
            // UkcInstall takes short name, version, keep-jobs flag and PRISMAsync version, so the
            // first entry is NIAGARA 7.1, keep jobs N, sync 4.0.
            WriteFile(@"U:\ukcinstall", UkcInstall("NIAGARA 7.1 N 4.0", "RU 7.2 Y 4.1"));
            ReadProducts products = new ReadProducts(@"U:\");

            // With NIAGARA first, the file reads as a master product and not as a RIP unit.
            Assert.True(products.IsMasterProduct());
            Assert.False(products.IsRipUnitProduct());
            Assert.Equal("7.1", products.GetVersionOfFirstEntry());
            Assert.Equal("4.0", products.GetPrismaSyncVersionOfFirstEntry());
            Assert.False(products.GetKeepJobsOfFirstEntry());
            Assert.Equal("NIAGARA", products.GetShortnameOfFirstEntry());

            System.IO.Directory.CreateDirectory(@"R:\");
            // Moving RU first makes its 7.2, Y and 4.1 the values every getter now returns.
            Assert.True(products.CreateUkcInstallFile("RU", @"R:\ukcinstall"));
            ReadProducts rewritten = new ReadProducts(@"R:\");
            Assert.True(rewritten.IsRipUnitProduct());
            Assert.False(rewritten.IsMasterProduct());
            Assert.Equal("7.2", rewritten.GetVersionOfFirstEntry());
            Assert.Equal("4.1", rewritten.GetPrismaSyncVersionOfFirstEntry());
            Assert.True(rewritten.GetKeepJobsOfFirstEntry());
        }

        [Fact]
        public void EachEntryHoldsOnlyTheValuesOfItsOwnElements()
        {
            // Only the first entry has Version and KeepJobs. If values leaked between entries, the
            // rewritten RU entry would show 7.1 and Y.
            WriteFile(@"U:\ukcinstall", "<CD><Product><Disk>1</Disk><Name>Master</Name><ShortName>NIAGARA</ShortName><Version>7.1</Version>"
                + "<KeepJobs>Y</KeepJobs></Product><Product><Name>Unit</Name><ShortName>RU</ShortName></Product></CD>");
            ReadProducts products = new ReadProducts(@"U:\");
            Assert.True(products.IsMasterProduct());

            System.IO.Directory.CreateDirectory(@"R:\");
            Assert.True(products.CreateUkcInstallFile("RU", @"R:\ukcinstall"));
            ReadProducts rewritten = new ReadProducts(@"R:\");
            Assert.True(rewritten.IsRipUnitProduct());
            // A missing Version element reads as an empty string, and a missing KeepJobs reads as
            // false.
            Assert.Equal("", rewritten.GetVersionOfFirstEntry());
            Assert.False(rewritten.GetKeepJobsOfFirstEntry());
        }

        [Fact]
        public void RewriteWithoutASourceFileFailsAndKeepsTheOldFile()
        {
            WriteFile(@"R:\ukcinstall", "old");
            Assert.False(new ReadProducts(@"U:\").CreateUkcInstallFile("RU", @"R:\ukcinstall"));
            Assert.Equal("old", System.IO.File.ReadAllText(@"R:\ukcinstall"));
        }
    }
}
