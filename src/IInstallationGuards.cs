/*
 * Contract supplying two directory paths and two yes-or-no checks for installation and USB boot.
 */
namespace Ixvera.Stushd.InstallService
{
    public interface IInstallationGuards
    {
        string BootFromUsbEnabledDirectory { get; }
        string ManualFirmwareInstalledDirectory { get; }
        bool IsInstallationPermitted();
        bool IsBootFromUsbDisabled();
    }
}
