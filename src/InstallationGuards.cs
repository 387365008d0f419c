/*
 * Decides from marker directories on drive D whether automatic software installation may run and
 * whether booting from USB is disabled. Each check only tests whether its directory exists at call
 * time, so creating or removing the folder changes the answer without a restart.
 */
using System.IO;

namespace Ixvera.Stushd.InstallService
{
    public class InstallationGuards : IInstallationGuards
    {
        private const string ManualFirmwareInstalledDir = @"D:\manualfirmwareinstalled";
        private const string BootFromUsbDisabled = @"D:\BootFromUsbDisabled";

        public string ManualFirmwareInstalledDirectory
        {
            get
            {
                return ManualFirmwareInstalledDir;
            }
        }

        /// <summary>
        /// Returns the path of the USB marker directory, the same path IsBootFromUsbDisabled tests.
        /// </summary>
        public string BootFromUsbEnabledDirectory
        {
            get
            {
                return BootFromUsbDisabled;
            }
        }

        public InstallationGuards()
        {
            Ixvera.Proglibs.Dus.Dus.Trace1("");
            Ixvera.Proglibs.Dus.Dus.Assert(string.IsNullOrEmpty(ManualFirmwareInstalledDir) == false, "Definition <manual firmware installed> cannot be empty");
            Ixvera.Proglibs.Dus.Dus.Assert(string.IsNullOrEmpty(BootFromUsbDisabled) == false, "Definition <booting from usb> cannot be empty");
        }

        public bool IsInstallationPermitted()
        {
            // Only a directory at this path counts; Directory.Exists returns false for a plain
            // file with that name.
            bool manualFirmwareInstalled = Directory.Exists(ManualFirmwareInstalledDir);
            Ixvera.Proglibs.Dus.Dus.Trace1("Manual installation detected: " + manualFirmwareInstalled.ToString());
            Ixvera.Proglibs.Dus.Dus.Trace1("Software installation is: " + (manualFirmwareInstalled ? "blocked!" : "permitted"));

            // Presence of the marker blocks installation, so an existing directory yields false.
            return !manualFirmwareInstalled;
        }

        public bool IsBootFromUsbDisabled()
        {
            bool bootFromUsbDisabled = Directory.Exists(BootFromUsbDisabled);
            Ixvera.Proglibs.Dus.Dus.Trace1("Booting from usb is disabled: " + bootFromUsbDisabled.ToString());

            return bootFromUsbDisabled;
        }
    }
}
