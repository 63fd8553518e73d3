/*
 * Contract for checking whether a device can take an update, moving update and activation files to
 * and from the device, and reading the counter stored in the activation file.
 */
using System.Threading.Tasks;
using Common.Models;

namespace LorriTia.Services.DeviceUpdate
{
    public interface IDeviceUpdateService
    {
        Task<bool> DeviceCanBeUpdated(string serialNumber, VersionUpdateModel deviceVersion);

        Task DownloadUpdateToDevice();

        void DeleteUpdateFromDevice();

        Task PerformUpdateAndResetTheDevice();

        Task DownloadDeviceActivationFile();

        void DeleteActivationFromDevice();

        uint GetActivationCounterFromActivationFile();
    }
}
