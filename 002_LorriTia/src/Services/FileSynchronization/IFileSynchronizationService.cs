/*
 * Contract for checking version support, backing up and restoring files, and turning server data
 * and the device's activated programs into lists of flash-file and activation-mask details.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Models;

namespace LorriTia.Services.FileSynchronization
{
    public interface IFileSynchronizationService
    {
        bool IsDeviceSoftwareVersionSupported();

        void CreateBackupFiles();

        void RestoreFilesFromBackup();

        Task<List<FlashFileDetailsModel>> FillFlashFilesDetailsFromServerData();

        Task<List<FlashFileDetailsModel>> FillAliasesDetails();

        Task<List<ActivationMaskModel>> FillActivationMasksDetailsFromServerData();

        Task GetDeleteListFileFromTheServer();

        List<ActivationMaskModel> FillDeviceActivatedProgramsActivationMasks();
    }
}
