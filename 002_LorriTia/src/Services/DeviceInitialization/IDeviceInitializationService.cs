/*
 * Device reads and a single write that callers use through this abstraction.
 * DeviceInitializationService implements it with one HID command per member, reading each value
 * over the open device handle.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Models;
using HidLibrary;

namespace LorriTia.Services.DeviceInitialization
{
    public interface IDeviceInitializationService
    {
        IEnumerable<IHidDevice> GetHidDevices();

        Task<byte[]> GetDeviceSerialNumberData();

        Task<string> GetDeviceUniqueSerialNumber();

        Task<uint> GetDeviceActivationCounter();

        Task<uint> GetDeviceTimestamp();

        Task<VersionUpdateModel> GetDeviceSoftwareUpdateVersion();

        Task<string> GetDeviceHardwareUpdateVersion();

        Task<string> GetDeviceFirmwareUpdateVersion();

        Task<byte[]> GetDeviceProgramLimits();

        Task<ushort> GetRegistrationDataCounter();

        Task<byte> GetDeviceLanguage();

        Task<bool> IsDeviceRegistered();

        Task<RegistrationDataModel> GetRegistrationInformations();

        Task<ushort> GetServerMessagesCounter();

        /// <summary>
        /// The only member that changes the device's state; every other member only reads.
        /// </summary>
        Task SetNewServerMessagesCounter(ushort serverMessagesCounter);
    }
}
