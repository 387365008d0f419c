/*
 * Tests the master's status folder. Initialising it removes leftover markers, and the sync file
 * can be added and removed. HandleRuStatus tells the client only about units whose marker names a
 * version upgrade or a patch downgrade, not about logging, reboot or sync files.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Xunit;

namespace Ixvera.Stushd.InstallService.Tests
{
    public class RuStatusTests : FreshDirectory
    {
        private const string StatusDir = @"c:\ixvera\repro\log\ruStatus\";

        private class RecordingClient : IClientSession
        {
            /// <summary>
            /// A BlockingCollection lets the test wait, with a timeout, for calls made on other
            /// threads.
            /// </summary>
            public readonly BlockingCollection<string> Started = new BlockingCollection<string>();

            public void RuInstallationStarted(string ruIdent)
            {
                Started.Add(ruIdent);
            }
        }

        [Fact]
        public void MasterPreparesItsStatusFolderAndSyncFile()
        {
            // A leftover marker from an earlier run must be gone after initialising.
            WriteFile(StatusDir + "3_#_ru1_@_UpgradeFailed.trc");
            RuUpgrade.InitRuStatusDir();
            Assert.Empty(Directory.GetFiles(StatusDir));

            RuUpgrade.MasterSyncCreate();
            Assert.True(File.Exists(StatusDir + "masterSyncWithRu.trc"));
            RuUpgrade.MasterSyncRemove();
            Assert.False(File.Exists(StatusDir + "masterSyncWithRu.trc"));
        }

        [Fact]
        public void UpgradeStartMarkersReachTheClientAndOthersCallNothing()
        {
            RecordingClient client = new RecordingClient();
            RuUpgrade.InitRuStatusDir();
            // Watching starts before any marker is written, so files added later must still be
            // noticed.
            new RuUpgrade(client).HandleRuStatus(0);

            WriteFile(StatusDir + "1_#_ru7_@_RuLogging.trc", "UpgradeRu_3.1_To_3.2");
            WriteFile(StatusDir + "2_#_ru7_@_UpgradeReady4Reboot.trc");
            RuUpgrade.MasterSyncCreate();
            WriteFile(StatusDir + "4_#_ru7_@_VRupgrade.trc");
            WriteFile(StatusDir + "5_#_ru8_@_LPdowngrade.trc");

            // Events are raised on several threads, so their order is not fixed.
            string first, second, third;
            Assert.True(client.Started.TryTake(out first, 5000));
            Assert.True(client.Started.TryTake(out second, 5000));
            Assert.Equal(new[] { "ru7", "ru8" }, new[] { first, second }.OrderBy(ident => ident));
            // No third call within 300 ms means the RuLogging, UpgradeReady4Reboot and sync files
            // raised nothing.
            Assert.False(client.Started.TryTake(out third, 300));
        }
    }
}
