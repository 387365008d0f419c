/*
 * The guards read marker folders. The manual-firmware folder alone forbids installation but leaves
 * USB boot enabled, and D:\BootFromUsbDisabled turns USB boot off.
 */
using System.IO;
using Xunit;

namespace Ixvera.Stushd.InstallService.Tests
{
    public class InstallationGuardsTests : FreshDirectory
    {
        [Fact]
        public void MarkerFoldersBlockInstallationAndDisableUsbBoot()
        {
            InstallationGuards guards = new InstallationGuards();
            Assert.True(guards.IsInstallationPermitted());
            Assert.False(guards.IsBootFromUsbDisabled());

            Directory.CreateDirectory(guards.ManualFirmwareInstalledDirectory);
            Assert.False(guards.IsInstallationPermitted());
            Assert.False(guards.IsBootFromUsbDisabled());

            Directory.CreateDirectory(@"D:\BootFromUsbDisabled");
            Assert.True(guards.IsBootFromUsbDisabled());
        }
    }
}
