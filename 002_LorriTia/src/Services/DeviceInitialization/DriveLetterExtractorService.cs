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
        /// The DiagProg4's USB device is the PnP entity "USB\VID_283F&amp;PID_4400\&lt;serial&gt;" (or PID 4401).
        /// The USB disk of the same device has a PNP id whose last part begins with that serial number
        /// and "&amp;"; its partition's logical disk gives the drive ("E:"). Empty when no such device,
        /// disk or logical disk is found, so the caller's fallbacks run.
        /// </summary>
        public static string Extract()
        {
            string[] deviceIdPrefixes =
            {
                $"USB\\VID_{AppConsts.HIDVendorIdString}&PID_{AppConsts.HIDProductId1String}\\",
                $"USB\\VID_{AppConsts.HIDVendorIdString}&PID_{AppConsts.HIDProductId2String}\\",
            };
            List<string> serialNumbers = new();

            using (ManagementObjectSearcher usbSearcher = new($"SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\VID_{AppConsts.HIDVendorIdString}%'"))
            {
                foreach (ManagementObject usbDevice in usbSearcher.Get())
                {
                    string deviceId = (usbDevice["DeviceID"] as string ?? string.Empty).ToUpperInvariant();
                    string prefix = deviceIdPrefixes.FirstOrDefault(deviceId.StartsWith);
                    if (prefix != null && deviceId.Length > prefix.Length)
                    {
                        serialNumbers.Add(deviceId.Substring(prefix.Length) + "&");
                    }
                }
            }

            if (serialNumbers.Count == 0)
            {
                return string.Empty;
            }

            List<string> driveLetters = new();
            int deviceDisksCount = 0;

            using ManagementObjectSearcher searcher = new("SELECT DeviceID, PNPDeviceID FROM Win32_DiskDrive WHERE InterfaceType = 'USB'");
            foreach (ManagementObject disk in searcher.Get())
            {
                string pnpDeviceId = (disk["PNPDeviceID"] as string ?? string.Empty).ToUpperInvariant();
                string instanceId = pnpDeviceId.Substring(pnpDeviceId.LastIndexOf('\\') + 1);

                if (!serialNumbers.Any(instanceId.StartsWith))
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

            if (deviceDisksCount > 1)
            {
                throw new MoreThanOneDeviceConnectedException();
            }

            return driveLetters.FirstOrDefault() ?? string.Empty;
        }
    }
}
