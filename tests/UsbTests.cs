/*
 * Tests USB drive detection and WMI lookups by writing a small XML repository for each case.
 * Elements stand for WMI objects, attributes hold their properties, and nesting links a logical
 * disk to its partition and disk drive. The constructor sets WMI_REPOSITORY before any test body
 * runs, and each test rewrites the file before the call it checks, so lookups see only the objects
 * that test wrote.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Ixvera.Stushd.InstallService.Tests
{
    /// <summary>
    /// WMI lookups on repository files for the WMI stand-in (stubs/Wmi), named by WMI_REPOSITORY.
    /// </summary>
    public class UsbTests : FreshDirectory
    {
        private const string Controller = @"PCI\VEN_8086&DEV_A36D\3&11583659&0&A0";
        private const string Stick = @"USB\VID_0781&PID_5567\4C530001";

        public UsbTests()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Root, "wmi.xml"));
        }

        private static void Repository(string objects)
        {
            // Device IDs contain "&", which is not allowed raw in XML, so VEN_8086&DEV_A36D is
            // written as VEN_8086&amp;DEV_A36D and reads back unchanged; callers must pass
            // unescaped text. The relative path only reaches the WMI_REPOSITORY file when the
            // working directory is Root.
            File.WriteAllText("wmi.xml", "<Repository>" + objects.Replace("&", "&amp;") + "</Repository>");
        }

        /// <summary>The logical disks that Detect looks at: those of Directory.GetLogicalDrives.</summary>
        private static string LogicalDisksOnDiskWithId(string pnpDeviceId)
        {
            // TrimEnd turns "C:\" into "C:", the DeviceID form. Every drive is placed on the same
            // physical drive with the given PNPDeviceID.
            return string.Concat(Directory.GetLogicalDrives().Select(drive =>
                $"<Win32_LogicalDisk DeviceID='{drive.TrimEnd('\\')}'><Win32_DiskPartition DeviceID='Disk #1, Partition #0'>"
                + $"<Win32_DiskDrive Name='\\\\.\\PHYSICALDRIVE1' PNPDeviceID='{pnpDeviceId}' Index='1' /></Win32_DiskPartition></Win32_LogicalDisk>"));
        }

        [Fact]
        public void DetectKeepsDrivesOnUsbStorageOnly()
        {
            // Only fixed and removable drives are expected, so Detect must drop other drive types
            // even when they sit on a USB disk.
            string[] expected = Directory.GetLogicalDrives()
                .Where(drive => new DriveInfo(drive).DriveType == DriveType.Fixed || new DriveInfo(drive).DriveType == DriveType.Removable).ToArray();
            // Without at least one candidate drive, the equality checks below would pass with
            // nothing to compare.
            Assert.NotEmpty(expected);

            Repository(LogicalDisksOnDiskWithId(@"USBSTOR\DISK&VEN_SANDISK&PROD_CRUZER\4C530001&0"));
            Assert.Equal(expected, new Usb().Detect().Select(usb => usb.DriveLetter));

            Repository(LogicalDisksOnDiskWithId(@"SCSI\DISK&VEN_ATA&PROD_SAMSUNG\4&2A6F&0&000000"));
            // The same disks under a SCSI device ID must all be dropped.
            Assert.Empty(new Usb().Detect());
        }

        [Fact]
        public void LooksUpDisksAndConvertsTheirValues()
        {
            // InstallDate uses the CIM datetime form; +060 is a UTC offset in minutes.
            Repository("<Win32_LogicalDisk DeviceID='E:' VolumeName='OCEINSTALL' FileSystem='FAT32' InstallDate='20240131120500.000000+060' />"
                + "<Win32_DiskDrive Name='\\\\.\\PHYSICALDRIVE2' InterfaceType='USB' PNPDeviceID='USBSTOR\\DISK&VEN_KINGSTON\\1' Index='2' />");

            Win32LogicalDisk disk = WmiInterface.GetDiskInfo(@"E:\");
            Assert.Equal("OCEINSTALL", disk.VolumeName);
            Assert.Equal("FAT32", disk.FileSystem);
            // The expected value keeps the written clock fields and ignores the offset.
            Assert.Equal(new DateTime(2024, 1, 31, 12, 5, 0), disk.InstallDate);
            // An unknown drive gives null rather than throwing.
            Assert.Null(WmiInterface.GetDiskInfo(@"F:\"));

            // The physical drive name is matched regardless of case.
            Assert.Equal(@"USBSTOR\DISK&VEN_KINGSTON\1", WmiInterface.GetPnpDeviceId(@"\\.\physicaldrive2"));
            Assert.Equal(2, Win32DiskDrive.GetItem(@"\\.\PhysicalDrive2").Index);
        }

        [Fact]
        public void ControllerDeviceAssociationResolvesBothEnds()
        {
            // The association's ends are WMI object paths, where backslashes inside a quoted key
            // are doubled. GetList has to undo that to find the entity and controller objects.
            Repository($"<Win32_USBControllerDevice Antecedent='\\\\HOST\\root\\cimv2:Win32_USBController.DeviceID=\"{Controller.Replace(@"\", @"\\")}\"'"
                + $" Dependent='\\\\HOST\\root\\cimv2:Win32_PnPEntity.DeviceID=\"{Stick.Replace(@"\", @"\\")}\"' />"
                + $"<Win32_PnPEntity DeviceID='{Stick}' PNPDeviceID='{Stick}' Name='USB Mass Storage Device' />"
                + $"<Win32_USBController DeviceID='{Controller}' Name='USB 3.1 xHCI' />");

            Win32UsbControllerDevice device = Win32UsbControllerDevice.GetList(Stick);
            Assert.Equal("USB Mass Storage Device", device.Entity.Name);
            Assert.Equal("USB 3.1 xHCI", device.Controller.Name);
            // A device with no association gives null.
            Assert.Null(Win32UsbControllerDevice.GetList(@"USB\VID_0000&PID_0000\0"));
        }

        [Fact]
        public void StickWithoutTheInstallLabelIsNotAnInstallStick()
        {
            WriteFile(@"E:\sources\instsvc");
            // The stick holds sources\instsvc but is still refused.
            Assert.False(Usb.ValidIxveraInstallUsb("E:"));
        }
    }
}
