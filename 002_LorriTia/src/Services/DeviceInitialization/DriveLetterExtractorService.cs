using System.Collections.Generic;
using System.Linq;
using System.Management;
using Common;
using Common.Exceptions;

namespace LorriTia.Services.DeviceInitialization
{
    /// <summary>
    /// Finds the drive of the DiagProg4's SD card through WMI (Windows only).
    /// </summary>
    public static class DriveLetterExtractorService
    {
        /// <summary>
        /// The drive ("E:") of the USB disk whose PNP id carries the device's vendor and product ids,
        /// through its partition and its logical disk. Empty when that disk holds no logical disk.
        /// </summary>
        public static string Extract()
        {
            List<string> driveLetters = new();
            int deviceDisksCount = 0;

            using ManagementObjectSearcher searcher = new("SELECT DeviceID, PNPDeviceID FROM Win32_DiskDrive WHERE InterfaceType = 'USB'");
            foreach (ManagementObject disk in searcher.Get())
            {
                string pnpDeviceId = (disk["PNPDeviceID"] as string ?? string.Empty).ToUpperInvariant();

                if (!pnpDeviceId.Contains(AppConsts.HIDVendorIdString) ||
                    !(pnpDeviceId.Contains(AppConsts.HIDProductId1String) || pnpDeviceId.Contains(AppConsts.HIDProductId2String)))
                {
                    continue;
                }

                deviceDisksCount++;
                foreach (ManagementObject partition in disk.GetRelated("Win32_DiskPartition"))
                {
                    foreach (ManagementObject logicalDisk in partition.GetRelated("Win32_LogicalDisk"))
                    {
                        driveLetters.Add(logicalDisk["DeviceID"] as string);
                    }
                }
            }

            if (deviceDisksCount == 0)
            {
                throw new DeviceNotFoundException("DiagProg4 SD card was not found in the system.\nMake sure the device is properly connected and try again!");
            }

            if (deviceDisksCount > 1)
            {
                throw new MoreThanOneDeviceConnectedException();
            }

            return driveLetters.FirstOrDefault() ?? string.Empty;
        }
    }
}
