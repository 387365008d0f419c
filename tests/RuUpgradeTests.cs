using System.IO;
using System.Linq;
using Ionic.Zip;
using Xunit;

namespace Ixvera.Stushd.InstallService.Tests
{
    /// <summary>
    /// DoRipUnitUpgrade on one machine: the unit's drives in the working directory, the master's
    /// upgrade share at \\127.0.0.1\U and the status share at \\127.0.0.1\G.
    /// </summary>
    public class RuUpgradeTests : FreshDirectory, IClassFixture<SignedFiles>
    {
        private const string Master = @"\\127.0.0.1\U\";
        private const string Status = @"\\127.0.0.1\G\ruStatus\";
        private const string Staging = @"D:\temp\masterInstall\";
        /// <summary>
        /// Patches fetched from the master land here, and LayOut creates the folder.
        /// </summary>
        private const string LocalUpgradeDir = @"C:\ixvera\repro\installservice\upgrade\";
        /// <summary>
        /// Installer paths supplied once per class by the fixture: a signed one and an unsigned
        /// one.
        /// </summary>
        private readonly SignedFiles _files;

        public RuUpgradeTests(SignedFiles files)
        {
            _files = files;
        }

        /// <summary>
        /// A unit at 4.0 with the given patches in U:\current and a master at masterVersion with
        /// its own patches, boot image and installer, waiting for units.
        /// </summary>
        private void LayOut(string masterVersion, string[] masterPatches, string[] unitPatches, string installer)
        {
            // The unit lists RU first at sync 4.0, keep jobs Y. The master lists NIAGARA first,
            // keep jobs N, at masterVersion, so 4.1 makes a version upgrade and 4.0 leads to a
            // patch comparison.
            WriteFile(@"U:\ukcinstall", UkcInstall("RU 7.0 Y 4.0", "NIAGARA 7.0 Y 4.0"));
            WriteFile(Master + "ukcinstall", UkcInstall("NIAGARA 7.1 N " + masterVersion, "RU 7.1 N " + masterVersion));
            foreach (string dir in new[] { "currentbst", "upgrade" })
            {
                Directory.CreateDirectory(Master + dir);
                Directory.CreateDirectory(@"U:\" + dir);
            }
            // Patch contents start with master or unit, so a test can tell which copy ended up on
            // the unit.
            foreach (string patch in masterPatches)
            {
                WriteFile(Master + @"current\" + patch, "master " + patch);
            }
            foreach (string patch in unitPatches)
            {
                WriteFile(@"U:\current\" + patch, "unit " + patch);
            }
            WriteFile(Master + @"wei\wei.wim", "wei");
            Directory.CreateDirectory(Master + "miniwei");
            // The full upgrade unpacks these two entries to T:\boot\bcd and T:\sources\boot.wim.
            MakeZip(Master + @"miniwei\miniWEI.zip", "boot/bcd", "sources/boot.wim");
            Directory.CreateDirectory(Master + "packs");
            // The installer is placed under the name the upgrade looks for on the master.
            File.Copy(installer, Master + @"packs\PRISMAsync-setup-platform.exe");
            Directory.CreateDirectory(LocalUpgradeDir);
            // This is the same ready file that MasterSyncCreate writes on the master.
            WriteFile(Status + "masterSyncWithRu.trc");
        }

        /// <summary>
        /// Each entry holds "content of" plus its own name, so boot/bcd holds "content of
        /// boot/bcd".
        /// </summary>
        private static void MakeZip(string path, params string[] entries)
        {
            using (Stream stream = File.Create(path))
            using (ZipFile zip = new ZipFile())
            {
                foreach (string entry in entries)
                {
                    zip.AddEntry(entry, "content of " + entry);
                }
                zip.Save(stream);
            }
        }

        private static string[] Markers()
        {
            // Sorts on the number before the first underscore as an integer, so 10_... comes after
            // 2_... rather than before it.
            return Directory.GetFiles(Status, "*_#_*").Select(Path.GetFileName).OrderBy(name => int.Parse(name.Split('_')[0])).ToArray();
        }

        private static string StatusText(string marker)
        {
            return File.ReadAllText(Status + marker);
        }

        [Fact]
        public void VersionUpgradePreparesTheBootPartitionAndTheDataDrive()
        {
            LayOut("4.1", new[] { "a.pat" }, new[] { "old.pat" }, _files.IxveraSigned);

            Assert.True(new RuUpgrade(null).DoRipUnitUpgrade("ru7"));

            Assert.Equal("content of boot/bcd", File.ReadAllText(@"T:\boot\bcd"));
            Assert.True(File.Exists(@"T:\sources\boot.wim"));
            Assert.Equal("/SWUPI", File.ReadAllText("installer.log"));
            ReadProducts unit = new ReadProducts(@"U:\");
            Assert.True(unit.IsRipUnitProduct());
            Assert.Equal("4.1", unit.GetPrismaSyncVersionOfFirstEntry());
            // The replaced file is kept as ukcinstall.old with the unit's old 4.0 entry and
            // nothing from the master's 4.1.
            string old = File.ReadAllText(@"U:\ukcinstall.old");
            Assert.Contains("<PRISMAsyncVersion>4.0</PRISMAsyncVersion>", old);
            Assert.DoesNotContain("4.1", old);
            // old.pat is gone, so U:\current now holds exactly the master's patches.
            Assert.Equal(new[] { "a.pat" }, Directory.GetFiles(@"U:\current").Select(Path.GetFileName));
            Assert.True(File.Exists(@"U:\packs\PRISMAsync-setup-platform.exe"));
            // HansiCfg as shown keeps its state in hansicfg.txt, and ForcedReason=ESA_VorR records
            // the forced boot.
            Assert.Contains("ForcedReason=ESA_VorR", File.ReadAllLines("hansicfg.txt"));
            string[] markers = Markers();
            // The first marker's text names both versions, marker 2 names the kind of upgrade (VR
            // for a version change), and the last reports readiness to reboot.
            Assert.Equal("UpgradeRu_4.0_To_4.1", StatusText(markers[0]));
            Assert.Equal("2_#_ru7_@_VRupgrade.trc", markers[1]);
            Assert.Equal("6_#_ru7_@_UpgradeReady4Reboot.trc", markers.Last());
        }

        [Fact]
        public void VersionUpgradeWithAnUnsignedInstallerTouchesNothing()
        {
            LayOut("4.1", new[] { "a.pat" }, new[] { "old.pat" }, _files.Unsigned);
            // keep.txt checks that T: is not cleared before the signature is checked.
            WriteFile(@"T:\keep.txt");

            // The call returns true despite the refusal, so the outcome has to be read from the
            // last marker.
            Assert.True(new RuUpgrade(null).DoRipUnitUpgrade("ru7"));

            Assert.Equal(new[] { "keep.txt" }, Directory.GetFileSystemEntries(@"T:\").Select(Path.GetFileName));
            Assert.Equal(new[] { "old.pat" }, Directory.GetFiles(@"U:\current").Select(Path.GetFileName));
            Assert.False(File.Exists(@"U:\ukcinstall.old"));
            // No state file means no boot was forced.
            Assert.False(File.Exists("hansicfg.txt"));
            Assert.EndsWith("_@_UpgradeFailed.trc", Markers().Last());
        }

        [Fact]
        public void NewPatchOnTheMasterIsInstalledOnTheUnit()
        {
            // The versions are the same, so only the extra b.pat on the master counts.
            LayOut("4.0", new[] { "a.pat", "b.pat" }, new[] { "a.pat" }, _files.IxveraSigned);

            Assert.True(new RuUpgrade(null).DoRipUnitUpgrade("ru7"));

            // b.pat shows up both in the local upgrade folder and in U:\current.
            Assert.Equal("master b.pat", File.ReadAllText(LocalUpgradeDir + "b.pat"));
            Assert.True(File.Exists(@"U:\current\b.pat"));
            // For a patch-only change the logging text names the change instead of versions, and
            // marker 2 is LPupgrade.
            Assert.Equal("PatchesUpgradeRequired", StatusText(Markers()[0]));
            Assert.Equal("2_#_ru7_@_LPupgrade.trc", Markers()[1]);
        }

        [Fact]
        public void PatchOnlyOnTheUnitIsRemoved()
        {
            // z.pat exists only on the unit.
            LayOut("4.0", new[] { "a.pat" }, new[] { "a.pat", "z.pat" }, _files.IxveraSigned);

            Assert.True(new RuUpgrade(null).DoRipUnitUpgrade("ru7"));

            Assert.Equal(new[] { "a.pat" }, Directory.GetFiles(@"U:\current").Select(Path.GetFileName));
            // a.pat is replaced by the master's copy even though the names already matched.
            Assert.Equal("master a.pat", File.ReadAllText(@"U:\current\a.pat"));
            Assert.Equal("2_#_ru7_@_LPdowngrade.trc", Markers()[1]);
            Assert.EndsWith("_@_UpgradeReady4Reboot.trc", Markers().Last());
        }

        [Fact]
        public void UnitInSyncWithTheMasterDoesNothing()
        {
            LayOut("4.0", new[] { "a.pat" }, new[] { "a.pat" }, _files.IxveraSigned);

            // False means nothing was done, and only the RuLogging marker was written.
            Assert.False(new RuUpgrade(null).DoRipUnitUpgrade("ru7"));

            Assert.Equal(new[] { "1_#_ru7_@_RuLogging.trc" }, Markers());
            Assert.Equal("PatchesInSyncWithMaster", StatusText(Markers()[0]));
            Assert.Equal("unit a.pat", File.ReadAllText(@"U:\current\a.pat"));
            // The staging folder must exist and still be empty.
            Assert.Empty(Directory.GetFileSystemEntries(Staging));
        }

        [Fact]
        public void BootImageEntryPointingOutsideTheBootPartitionIsRefused()
        {
            Directory.CreateDirectory(@"D:\boot\packs");
            // The installer here is signed, so a refusal can only come from the zip entry.
            File.Copy(_files.IxveraSigned, @"D:\boot\packs\PRISMAsync-setup-platform-x64.exe");
            Directory.CreateDirectory(@"D:\boot\miniWEI");
            MakeZip(@"D:\boot\miniWEI\miniWEI.zip", "../x");

            // The entry "../x" would resolve one level above the target folder.
            Assert.False(new HansiPlastBoot().InstallHansiplastBoot(@"D:\boot\miniWEI", @"D:\boot\packs"));

            // Neither the escaped file nor an installer log may appear, so nothing was extracted
            // and the installer did not run.
            Assert.False(File.Exists("x"));
            Assert.False(File.Exists("installer.log"));
        }
    }
}
