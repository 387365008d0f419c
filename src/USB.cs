/*
 * Finds drives backed by USB mass storage and judges whether a stick is an installation medium.
 * Detect lists the logical drives and keeps those that WmiInterface.IsUsbDevice traces through WMI
 * to a USBSTOR disk. ValidIxveraInstallUsb first requires the install volume label and then
 * looks for marker files. ClearVolumeLabel renames a stick to the used label so that
 * HasUsedKeyLabel can spot it later. The Win32* classes mirror WMI classes and are filled by
 * reflection, one public field per WMI property of the same name, and ConvertField turns each raw
 * WMI value into the field's type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Threading;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Stushd.InstallService
{
    public class Usb
    {
        /// <summary>
        /// Volume labels are compared with string ==, so case and exact spelling must match.
        /// </summary>
        private const string MVolumeNameIxveraInstall = "OCEINSTALL";
        private const string MVolumeNameUsedKey = "USEDKEY";
        /// <summary>
        /// Marker paths are relative to the drive root; ValidIxveraInstallUsb appends them to a
        /// letter that already ends in a backslash.
        /// </summary>
        private const string CheckFile = @"windows\system32\instsvc";
        private const string CheckFileMd5 = @"sources\instsvc";

        /// <summary>
        /// One entry per USB-backed drive; Removable separates a removable stick from a USB disk
        /// that reports itself as fixed.
        /// </summary>
        public struct DetectedUsb
        {
            public string DriveLetter;
            public bool Removable;
        }

        /// <summary>
        /// Returns the USB-backed drives in the order Directory.GetLogicalDrives lists them. If
        /// anything throws, including a WMI failure inside IsUsbDevice, it returns null rather than
        /// an empty list, so callers must check for null.
        /// </summary>
        public List<DetectedUsb> Detect()
        {
            try {
                List<DetectedUsb> returnValue = new List<DetectedUsb>();
                // One struct is reused for every entry; because it is a value type, Add stores a
                // copy, so later assignments don't change entries already in the list.
                DetectedUsb du = new DetectedUsb();

                foreach (String drive in Directory.GetLogicalDrives())
                {
                    DriveInfo di = new DriveInfo(drive);
                    // Runs a WMI query and an association walk for every logical drive, USB or
                    // not, before the drive type is looked at.
                    if (WmiInterface.IsUsbDevice(drive))
                    {
                        // Only Removable and Fixed USB drives are kept; any other drive type, such
                        // as a CD-ROM, is skipped even when it sits on USB.
                        if (di.DriveType == DriveType.Removable)
                        {
                            du.DriveLetter = drive;
                            du.Removable = true;
                            returnValue.Add(du);
                        }
                        if (di.DriveType == DriveType.Fixed)
                        {
                            du.DriveLetter = drive;
                            du.Removable = false;
                            returnValue.Add(du);
                        }
                    }
                }
                return returnValue;
            }
            catch (Exception e) {
                Dus.Trace1("Detect threw an exception: " + e);
                return null;
            }
        }

        /// <summary>
        /// Trims the trailing backslash, so "E:\" becomes "E:". If the drive isn't ready, it blocks
        /// the calling thread for five seconds and tries once more. Any exception yields false
        /// instead of propagating.
        /// </summary>
        public static bool HasCorrectVolumeLabel(string driveLetter)
        {
            try {
                var di = new DriveInfo(driveLetter.TrimEnd('\\'));
                if (di.IsReady) {
                    Dus.Trace1("USB label: " + di.VolumeLabel);
                    if (di.VolumeLabel == MVolumeNameIxveraInstall) return true;
                }
                else {
                    /* drive first might not be ready. second attempt to check label will get some more time */
                    Thread.Sleep(5000);
                    if (di.IsReady) {
                        Dus.Trace1("USB label Second Try: " + di.VolumeLabel);
                        if (di.VolumeLabel == MVolumeNameIxveraInstall) return true;
                    }
                }
                return false;
            }
            catch (Exception e) {
                Dus.Trace1("HasCorrectVolumeLabel threw an exception: " + e);
                return false;
            }
        }

        /// <summary>
        /// Unlike HasCorrectVolumeLabel, this makes a single attempt, so a drive that isn't ready
        /// yet counts as not used.
        /// </summary>
        public static bool HasUsedKeyLabel(string driveLetter)
        {
            try {
                var di = new DriveInfo(driveLetter.TrimEnd('\\'));
                if (di.IsReady && di.VolumeLabel == MVolumeNameUsedKey) {
                    return true;
                }
                return false;
            }
            catch (Exception e) {
                Dus.Trace1("HasUsedKeyLabel threw an exception: " + e);
                return false;
            }
        }

        /// <summary>
        /// Despite the name, the label is set to the used-key label rather than emptied. The value
        /// is read back, so true means the new label is visible; a refused write throws and ends as
        /// false.
        /// </summary>
        public static bool ClearVolumeLabel(string driveLetter)
        {
            try
            {
                var di = new DriveInfo(driveLetter.TrimEnd('\\'));
                if (di.IsReady) {
                    di.VolumeLabel = MVolumeNameUsedKey;
                    if (di.VolumeLabel == MVolumeNameUsedKey) return true;
                }
                return false;
            }
            catch (Exception e) {
                Dus.Trace1("ClearVolumeLabel threw an exception: " + e);
                return false;
            }
        }

        /// <summary>
        /// Callers may pass "E:" or "E:\"; the backslash is added so the marker paths join as
        /// "E:\sources\instsvc". The label check runs first and includes HasCorrectVolumeLabel's
        /// possible five-second wait.
        /// </summary>
        public static bool ValidIxveraInstallUsb(string driveLetter)
        {
            Dus.Trace2($"Check {MVolumeNameIxveraInstall} for drive letter '{driveLetter}'");
            if (!driveLetter.EndsWith(@"\", StringComparison.Ordinal)) {
                driveLetter += @"\";
            }
            try
            {
                if (!HasCorrectVolumeLabel(driveLetter)) {
                    Dus.Trace2($"USB '{driveLetter}' drive label incorrect");
                    return false;
                }
                // Because && binds tighter than ||, this is true when either instsvc marker
                // exists, or when both signature XML files and the NoKeepJobs folder exist. The
                // NoKeepJobs folder is required only in that last case.
                if ((File.Exists(driveLetter + CheckFile)) || (File.Exists(driveLetter + CheckFileMd5)) || ((File.Exists(driveLetter + @"sources\signatures.xml")) && (File.Exists(driveLetter + @"sources\signaturesGPL.xml"))) && (Directory.Exists(driveLetter + @"sources\NoKeepJobs\"))) {
                    Dus.Trace2($"USB '{driveLetter}' is a valid {MVolumeNameIxveraInstall} usb stick");
                    return true;
                }
                Dus.Trace2($"USB '{driveLetter}' is NOT a valid {MVolumeNameIxveraInstall} usb stick");
                return false;
            }
            catch (Exception e) {
                Dus.Trace2("ValidIxveraInstallUsb threw an exception: " + e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Static WMI lookups used by Usb; each query runs synchronously in the default local WMI
    /// scope.
    /// </summary>
    public class WmiInterface
    {
        public static Win32LogicalDisk GetDiskInfo(string driveLetter)
        {
            return Win32LogicalDisk.Get(driveLetter);
        }

        /// <summary>
        /// Maps a drive such as "E:\" to its physical disk by walking the WMI associations
        /// Win32_LogicalDisk, then Win32_DiskPartition, then Win32_DiskDrive. It returns true at
        /// the first disk whose PNP device id begins with USBSTOR. A drive with no partition
        /// association yields false, and WMI errors are not caught here.
        /// </summary>
        public static bool IsUsbDevice(string driveLetter)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_LogicalDisk Where DeviceId = '" + EscapeWqlString(driveLetter.TrimEnd('\\')) + "'"))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (ManagementObject mo in collection)
                {
                    foreach (ManagementObject p in mo.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementObject d in p.GetRelated("Win32_DiskDrive"))
                        {
                            Win32DiskDrive dd = new Win32DiskDrive();
                            // Every public field of Win32DiskDrive must name a property of
                            // Win32_DiskDrive, because indexing a ManagementObject by an unknown
                            // name throws ManagementException.
                            foreach (FieldInfo info in typeof(Win32DiskDrive).GetFields())
                            {
                                info.SetValue(dd, ConvertField.ConvertValue(d[info.Name], info.FieldType));
                            }

                            // ToUpper makes the prefix test case-insensitive, so an id starting
                            // with lower-case usbstor also matches.
                            if (dd.PnpDeviceId.ToUpper().StartsWith(@"USBSTOR", StringComparison.Ordinal))
                            {
                                return true;
                            }

                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up a USB disk by its WMI Name, such as \\.\PHYSICALDRIVE1. If no USB disk matches,
        /// GetItem returns null and reading PnpDeviceId throws NullReferenceException.
        /// </summary>
        public static string GetPnpDeviceId(string physicaldisk)
        {
            return Win32DiskDrive.GetItem(physicaldisk).PnpDeviceId;
        }

        /// <summary>
        /// Escapes a value for a single-quoted WQL literal. Backslashes are doubled before quotes
        /// are escaped; in the other order, the backslash added for each quote would be doubled
        /// too. For example, a'b becomes a\'b, and C:\ becomes C:\\.
        /// </summary>
        internal static string EscapeWqlString(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }

    /// <summary>
    /// Mirror of Win32_LogicalDisk whose field names must match the WMI property names, because Get
    /// reads each one by name. ConvertValue returns null for fields whose types it doesn't handle,
    /// such as UInt16, UInt32, UInt64 and Boolean.
    /// </summary>
    public class Win32LogicalDisk
    {
        public UInt16 Access;
        public UInt16 Availability;
        public UInt64 BlockSize;
        public String Caption;
        public Boolean Compressed;
        public UInt32 ConfigManagerErrorCode;
        public Boolean ConfigManagerUserConfig;
        public String CreationClassName;
        public String Description;
        public String DeviceId;
        public UInt32 DriveType;
        public Boolean ErrorCleared;
        public String ErrorDescription;
        public String ErrorMethodology;
        public String FileSystem;
        public UInt64 FreeSpace;
        public DateTime InstallDate;
        public UInt32 LastErrorCode;
        public UInt32 MaximumComponentLength;
        public UInt32 MediaType;
        public String Name;
        public UInt64 NumberOfBlocks;
        public String PnpDeviceId;
        public UInt16 PowerManagementCapabilities;
        public Boolean PowerManagementSupported;
        public String ProviderName;
        public String Purpose;
        public Boolean QuotasDisabled;
        public Boolean QuotasIncomplete;
        public Boolean QuotasRebuilding;
        public UInt64 Size;
        public String Status;
        public UInt16 StatusInfo;
        public Boolean SupportsDiskQuotas;
        public Boolean SupportsFileBasedCompression;
        public String SystemCreationClassName;
        public String SystemName;
        public Boolean VolumeDirty;
        public String VolumeName;
        public String VolumeSerialNumber;

        /// <summary>
        /// Returns the first logical disk whose DeviceId equals the trimmed letter, such as "E:",
        /// or null if none matches.
        /// </summary>
        public static Win32LogicalDisk Get(string driveLetter)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "Select * From Win32_LogicalDisk Where DeviceId = '" + WmiInterface.EscapeWqlString(driveLetter.TrimEnd('\\')) + "'"))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                Win32LogicalDisk disk = new Win32LogicalDisk();
                foreach (ManagementObject val in collection)
                {
                    foreach (FieldInfo info in typeof(Win32LogicalDisk).GetFields())
                    {
                        info.SetValue(disk, ConvertField.ConvertValue(val[info.Name], info.FieldType));
                    }
                    return disk;
                }
            }

            return null;

        }
    }

    /// <summary>
    /// Pairs a Win32_USBControllerDevice association with the PNP entity and USB controller it
    /// links; Controller and Entity come from separate queries, not from the association itself.
    /// </summary>
    public class Win32UsbControllerDevice
    {
        public string Dependent;
        public string Antecedent;
        public Win32UsbController Controller;
        public Win32PnpEntity Entity;
        public ulong NegotiatedSpeed;
        public uint NegotiatedDataWidth;
        public uint NumberOfHardResets;
        public uint NumberOfSoftResets;
        public ushort AccessState;

        /// <summary>
        /// Despite the name, returns a single device. It scans every USB controller-device
        /// association and resolves both ends with two more queries each time. It returns the first
        /// one whose entity PnpDeviceId equals pnpDeviceId exactly, case included, or null if none
        /// does.
        /// </summary>
        public static Win32UsbControllerDevice GetList(string pnpDeviceId)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_USBControllerDevice"))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (ManagementObject val in collection)
                {
                    var device = new Win32UsbControllerDevice();
                    foreach (FieldInfo info in typeof(Win32UsbControllerDevice).GetFields())
                    {
                        // Controller and Entity are not WMI properties of the association, and reading
                        // them by name would throw, so they are skipped here and set below.
                        if (info.Name == "Controller" || info.Name == "Entity") continue;
                        info.SetValue(device, ConvertField.ConvertValue(val[info.Name], info.FieldType));
                    }
                    // Dependent and Antecedent hold WMI object paths ending in DeviceID="..."; taking
                    // the text after the first '=' and dropping the quotes leaves the id, with
                    // backslashes still doubled as in the path.
                    string deviceId = device.Dependent.Split('=')[1].Replace("\"", "");
                    string controller = device.Antecedent.Split('=')[1].Replace("\"", "");

                    device.Entity = Win32PnpEntity.Get(deviceId);
                    device.Controller = Win32UsbController.Get(controller);

                    if (device.Entity.PnpDeviceId == pnpDeviceId) {
                        return device;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Mirror of Win32_PnpEntity, filled by Get through the same by-name reflection as the other
    /// Win32 classes.
    /// </summary>
    public class Win32PnpEntity
    {
        public ushort Availability;
        public string Caption;
        public string ClassGuid;
        public string CompatibleId;
        public uint ConfigManagerErrorCode;
        public bool ConfigManagerUserConfig;
        public string CreationClassName;
        public string Description;
        public string DeviceId;
        public bool ErrorCleared;
        public string ErrorDescription;
        public string HardwareId;
        public DateTime InstallDate;
        public uint LastErrorCode;
        public string Manufacturer;
        public string Name;
        public string PnpDeviceId;
        public ushort PowerManagementCapabilities;
        public bool PowerManagementSupported;
        public string Service;
        public string Status;
        public ushort StatusInfo;
        public string SystemCreationClassName;
        public string SystemName;

        /// <summary>
        /// Escapes only single quotes in deviceId, so any backslashes must already be doubled, as
        /// they are in the ids GetList takes from object paths. Returns the first match, or null.
        /// </summary>
        public static Win32PnpEntity Get(string deviceId) {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                $"Select * From Win32_PnpEntity Where DeviceId = '{deviceId.Replace("'", "\\'")}' "))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                Win32PnpEntity entity = new Win32PnpEntity();

                foreach (ManagementObject val in collection) {
                    foreach (FieldInfo info in typeof(Win32PnpEntity).GetFields())
                    {
                        if (info.Name == "CompatibleId" || info.Name == "HardwareId")
                        {
                            continue;
                        }

                        info.SetValue(entity, ConvertField.ConvertValue(val[info.Name], info.FieldType));
                    }
                    return entity;
                }
            }
            return null;
        }
    }

    public class Win32UsbController
    {
        public ushort Availability;
        public string Caption;
        public uint ConfigManagerErrorCode;
        public bool ConfigManagerUserConfig;
        public string CreationClassName;
        public string Description;
        public string DeviceId;
        public bool ErrorCleared;
        public string ErrorDescription;
        public DateTime InstallDate;
        public uint LastErrorCode;
        public string Manufacturer;
        public uint MaxNumberControlled;
        public string Name;
        public string PnpDeviceId;
        public ushort PowerManagementCapabilities;
        public bool PowerManagementSupported;
        public ushort ProtocolSupported;
        public string Status;
        public ushort StatusInfo;
        public string SystemCreationClassName;
        public string SystemName;
        public DateTime TimeOfLastReset;

        /// <summary>
        /// Same pattern as Win32PnpEntity.Get, applied to Win32_USBController: returns the first
        /// matching controller, or null when the id matches nothing.
        /// </summary>
        public static Win32UsbController Get(string deviceId)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                $"Select * From Win32_USBController Where DeviceId = '{deviceId.Replace("'", "\\'")}' "))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (ManagementObject val in collection)
                {
                    var controller = new Win32UsbController();
                    foreach (FieldInfo info in typeof(Win32UsbController).GetFields()) {
                        info.SetValue(controller, ConvertField.ConvertValue(val[info.Name], info.FieldType));
                    }
                    return controller;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Mirror of Win32_DiskDrive, filled by property name both in GetItem and in
    /// WmiInterface.IsUsbDevice.
    /// </summary>
    public class Win32DiskDrive
    {
        public Int16 Availability;
        public Int32 BytesPerSector;
        public string CompressionMethod;
        public Int64 DefaultBlockSize;
        public string Description;
        public string DeviceId;
        public Boolean ErrorCleared;
        public string ErrorDescription;
        public string ErrorMethodology;
        public Int32 Index;
        public DateTime InstallDate;
        public string InterfaceType;
        public string Manufacturer;
        public Int64 MaxBlockSize;
        public Int64 MaxMediaSize;
        public Boolean MediaLoaded;
        public string MediaType;
        public Int64 MinBlockSize;
        public string Model;
        public string Name;
        public Boolean NeedsCleaning;
        public Int32 NumberOfMediaSupported;
        public Int32 Partitions;
        public string PnpDeviceId;
        public Boolean PowerManagementSupported;
        public Int32 ScsiBus;
        public Int16 ScsiLogicalUnit;
        public Int16 ScsiPort;
        public Int16 ScsiTargetId;
        public Int32 SectorsPerTrack;
        public Int64 Signature;
        public Int64 Size;
        public string Status;
        public Int16 StatusInfo;
        public Int64 TotalCylinders;
        public Int32 TotalHeads;
        public Int64 TotalSectors;
        public Int64 TotalTracks;
        public Int32 TracksPerCylinder;

        /// <summary>
        /// Queries only disks whose InterfaceType is USB and compares Name case-insensitively, so
        /// "\\.\physicaldrive1" finds "\\.\PHYSICALDRIVE1". Each candidate is converted in full
        /// before the name test, and null comes back when nothing matches.
        /// </summary>
        public static Win32DiskDrive GetItem(string physicalDisk)
        {
            using (ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("Select * From Win32_DiskDrive Where InterfaceType = 'USB' "))
            {
                foreach (ManagementObject val in searcher.Get())
                {
                    Win32DiskDrive dd = new Win32DiskDrive();
                    foreach (FieldInfo info in typeof(Win32DiskDrive).GetFields())
                    {
                        info.SetValue(dd, ConvertField.ConvertValue(val[info.Name], info.FieldType));
                    }

                    if (dd.Name.ToLower() == physicalDisk.ToLower())
                    {
                        return dd;
                    }
                }
            }
            return null;
        }
    }

    public class ConvertField
    {
        /// <summary>
        /// Turns a raw WMI value into the field type. Null stays null, and any type other than
        /// DateTime, Int64, Int32, Int16 or string also yields null. The Convert calls throw
        /// OverflowException when a value doesn't fit, such as a uint16 of 40000 converted to
        /// Int16.
        /// </summary>
        public static object ConvertValue(object value, Type type)
        {
            object returnValue = null;
            if (value != null)
            {
                if (type == typeof(DateTime))
                {
                    // WMI datetimes have the form yyyyMMddHHmmss.ffffff followed by a UTC offset.
                    // Only the part before the dot is parsed, so the fraction and the offset are
                    // dropped. A value with no dot makes IndexOf return -1, and Substring then
                    // throws.
                    string fixedValue = value.ToString();
                    fixedValue = fixedValue.Substring(0, fixedValue.IndexOf(".", StringComparison.Ordinal));
                    returnValue = DateTime.ParseExact(fixedValue, "yyyyMMddHHmmss", null);
                }
                else if (type == typeof(Int64))
                {
                    returnValue = Convert.ToInt64(value);
                }
                else if (type == typeof(Int32))
                {
                    returnValue = Convert.ToInt32(value);
                }
                else if (type == typeof(Int16))
                {
                    returnValue = Convert.ToInt16(value);
                }
                else if (type == typeof(string))
                {
                    returnValue = value.ToString();
                }
            }
            return returnValue;
        }
    }
}
