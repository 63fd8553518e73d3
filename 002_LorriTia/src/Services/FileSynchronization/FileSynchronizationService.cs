/*
 * Keeps the device's synchronization files in step with the server. These are filelist.dat and
 * activations.dat in the SW_FILES folder, and delete.dat at the drive root. It turns their
 * contents into lists of flash-file and activation-mask models. Backup methods rename the existing
 * files to ".bck", and restore methods put them back only where no new file has appeared; callers
 * pair CreateBackupFiles before a download with RestoreFilesFromBackup after a failure. Every
 * write honours the Diagprog4Device free-space threshold and lowers the tracked free space.
 * Downloads try the resolver address first, then a fixed fallback address.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Prism.Services.Dialogs;
using Common;
using Common.Enums;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Common.Models;
using Common.Exceptions;
using System.Net.Http;
using Common.Services;
using System.Globalization;
using LorriTia.Wrappers;

namespace LorriTia.Services.FileSynchronization
{
    public class FileSynchronizationService : IFileSynchronizationService
    {
        private readonly ProductionUrlsResolvingService urlResolver;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly DialogServiceWrapper wrappedDialogService;

        public FileSynchronizationService(IHttpClientFactory httpClientFactory,
                                          ProductionUrlsResolvingService urlResolver,
                                          DialogServiceWrapper wrappedDialogService
                                          )
        {
            this.urlResolver = urlResolver;
            this.httpClientFactory = httpClientFactory;
            this.wrappedDialogService = wrappedDialogService;
        }

        /// <summary>
        /// Packs the device version as Major*65536 + Minor*256 + Release. For example, 1.2.3
        /// becomes 65536 + 512 + 3 = 66051.
        /// </summary>
        public bool IsDeviceSoftwareVersionSupported()
        {
            long deviceSoftwareVersionNumber = Diagprog4Device.SoftwareVersion.Major * 65536;
            deviceSoftwareVersionNumber += Diagprog4Device.SoftwareVersion.Minor * 256;
            deviceSoftwareVersionNumber += Diagprog4Device.SoftwareVersion.Release;

            // The comparison is strict, so a device exactly at the configured version is reported
            // as unsupported.
            return deviceSoftwareVersionNumber > AppConsts.SupportedVersionForFilesSynchronization;
        }

        /// <summary>
        /// The backups run in a fixed order: delete.dat, then activations.dat, then filelist.dat. A
        /// space or IO failure partway leaves the earlier files already moved to ".bck".
        /// </summary>
        public void CreateBackupFiles()
        {
            CreateDeleteDatBackupFile();
            CreateActivationsDatBackupFile();
            CreateFileListDatBackupFile();
        }

        /// <summary>
        /// Each restore is independent and skips its file when no backup exists or a current file
        /// is already present.
        /// </summary>
        public void RestoreFilesFromBackup()
        {
            RestoreDeleteDatFile();
            RestoreActivationsDatFile();
            RestoreFileListDatFile();
        }

        /// <summary>
        /// Downloads filelist.dat into SW_FILES, saves it, and then parses the saved copy rather
        /// than the downloaded bytes. Each line before "&lt;EOF&gt;" yields one flash-file model
        /// with its server URL, local path and CRC.
        /// </summary>
        public async Task<List<FlashFileDetailsModel>> FillFlashFilesDetailsFromServerData()
        {
            string fileListFileName = "\\filelist.dat";

            string localPathBase = Diagprog4Device.DriveLetter + "\\SW_FILES";
            string fileListDataPath = localPathBase + fileListFileName;

            List<FlashFileDetailsModel> flashFilesDetails = new();
            // Creates SW_FILES if needed so the write below has a target folder. An existing
            // folder is left as is.
            _ = Directory.CreateDirectory(localPathBase);
            byte[] fileListDataFromTheServer = await GetFileListDataFromTheServer();

            if (fileListDataFromTheServer.Length == 0)
            {
                throw new EmptyResponseException();
            }

            // The space check comes after the download, so the network transfer happens even when
            // the write will be refused.
            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            // Unlike the activations and delete-list writes, an IOException here is not turned
            // into a dialog and propagates to the caller.
            File.WriteAllBytes(fileListDataPath, fileListDataFromTheServer);
            Diagprog4Device.FreeDiskSpace -= fileListDataFromTheServer.Length;

            string flashFilesPreURL = string.Empty;

            try
            {
                // Resolver errors are ignored, and a blank prefix falls back to the fixed
                // flash-files address.
                flashFilesPreURL = await urlResolver.GetAddressFromResolver(AddressesResolverTypes.FlashFiles);
            }
            catch (Exception)
            {
                // Use default address below.
            }

            if (string.IsNullOrEmpty(flashFilesPreURL) || string.IsNullOrWhiteSpace(flashFilesPreURL))
            {
                flashFilesPreURL = "http://downloads.example/diagprog/FlashFiles/";
            }

            var lines = File.ReadAllLines(fileListDataPath);

            // The list must contain a line that is exactly "<EOF>", with no surrounding spaces, or
            // the whole file is rejected as corrupted.
            if (!lines.Contains("<EOF>"))
            {
                throw new FileCorruptedException();
            }

            foreach (string line in lines)
            {
                string[] fileInfo = line.Split(';');
                // Parsing stops at the "<EOF>" marker, and anything after it is ignored. Each
                // earlier line must have at least three ';'-separated fields.
                if (fileInfo[0].Trim() == "<EOF>")
                {
                    break;
                }

                // For the line "a.bin;ECU/;1F", the URL is prefix + "ECU/a.bin" and the local path
                // is "<drive>\SW_FILES\ECU\a.bin".
                string url = flashFilesPreURL + fileInfo[1].Trim() + fileInfo[0].Trim();
                string localPath = localPathBase + "\\" + fileInfo[1].Trim().Replace('/', '\\') + fileInfo[0].Trim();

                // A line whose folder part resolves outside SW_FILES, for example through "..",
                // makes the whole list count as corrupted.
                if (!IsPathInsideFolder(localPath, localPathBase))
                {
                    throw new FileCorruptedException();
                }

                // The CRC field is parsed as hexadecimal without a "0x" prefix, so "1F" gives 31.
                flashFilesDetails.Add(new()
                {
                    Filename = fileInfo[0].Trim(),
                    ServerUrl = url,
                    LocalPath = localPath,
                    Crc = uint.Parse(fileInfo[2].Trim(), NumberStyles.HexNumber)
                });
            }

            return flashFilesDetails;
        }

        /// <summary>
        /// Builds filename-only models from a remote text list. ServerUrl, LocalPath and Crc are
        /// left unset.
        /// </summary>
        public async Task<List<FlashFileDetailsModel>> FillAliasesDetails()
        {
            var aliasesDetails = new List<FlashFileDetailsModel>();

            HttpClient client = httpClientFactory.CreateClient(AppConsts.HttpClientName);
            string stringFromWeb = await client.GetStringAsync("http://downloads.example/diagprog/AdditionalVirtualFiles.txt");

            // Splitting on '\n' with TrimEntries strips '\r' from CRLF lines, and
            // RemoveEmptyEntries drops blank lines.
            var lines = stringFromWeb.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (string line in lines)
            {
                aliasesDetails.Add(new FlashFileDetailsModel()
                {
                    Filename = line.Trim(),
                });
            }

            return aliasesDetails;
        }

        /// <summary>
        /// Downloads activations.dat into SW_FILES and returns masks only for programs whose
        /// ProgramLimits entry is 0. It assumes SW_FILES already exists, for example from
        /// FillFlashFilesDetailsFromServerData.
        /// </summary>
        public async Task<List<ActivationMaskModel>> FillActivationMasksDetailsFromServerData()
        {
            string activationsFileName = "\\activations.dat";
            string activationsDataPath = Diagprog4Device.DriveLetter + "\\SW_FILES" + activationsFileName;
            byte[] activationsDataFromTheServer = await GetActivationMaskDataFromTheServer();

            if (activationsDataFromTheServer.Length == 0)
            {
                throw new EmptyResponseException();
            }

            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            try
            {
                File.WriteAllBytes(activationsDataPath, activationsDataFromTheServer);
                Diagprog4Device.FreeDiskSpace -= activationsDataFromTheServer.Length;
            }
            catch (IOException) // file locked/not available
            {
                // If the write fails but an older activations.dat exists, the user may keep it.
                // The file read below then parses that older copy. With no file at all, the
                // IOException is rethrown.
                if (File.Exists(activationsDataPath))
                {
                    string message = "Error occured while saving 'activations.dat'. File is used by other process." + "\n" + "Would you like to continue without saving it?";
                    ButtonResult ignoreSavingResult = await wrappedDialogService.ShowConfirmCancelDialog(message);

                    if (ignoreSavingResult != ButtonResult.OK)
                    {
                        throw new OperationCancelledByUserException();
                    }
                }
                else
                {
                    throw;
                }
            }

            string[] activationsInfoLines = File.ReadAllLines(activationsDataPath);
            List<ActivationMaskModel> activationMasksDetails = new();

            foreach (string line in activationsInfoLines)
            {
                string[] entries = line.Split(';');
                ushort programNumber = ushort.Parse(entries[0].Trim());
                string mask = entries[1].Trim();

                // Only programs whose ProgramLimits value is 0 are kept.
                if (Diagprog4Device.ProgramLimits[programNumber] == 0)
                {
                    activationMasksDetails.Add(new ActivationMaskModel()
                    {
                        ProgramNumber = programNumber,
                        Mask = mask
                    });
                }
            }

            return activationMasksDetails;
        }

        /// <summary>
        /// Downloads delete.dat to the drive root, with the same empty, space and locked-file
        /// handling as activations.dat. Nothing is parsed or returned.
        /// </summary>
        public async Task GetDeleteListFileFromTheServer()
        {
            string deleteListFileName = "\\delete.dat";
            string deleteListDataPath = (Diagprog4Device.DriveLetter ?? string.Empty) + deleteListFileName;
            byte[] deleteListDataFromTheServer = await GetDeleteListDataFromTheServer();

            if (deleteListDataFromTheServer.Length == 0)
            {
                throw new EmptyResponseException();
            }

            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            try
            {
                File.WriteAllBytes(deleteListDataPath, deleteListDataFromTheServer);
                Diagprog4Device.FreeDiskSpace -= deleteListDataFromTheServer.Length;
            }
            catch (IOException) // file locked/not available
            {
                // If the user accepts, the older delete.dat stays on the device and the method
                // returns normally.
                if (File.Exists(deleteListDataPath))
                {
                    string message = "Error occured while saving 'delete.dat'. File is used by other process." + "\n" + "Would you like to continue without saving it?";
                    ButtonResult ignoreSavingResult = await wrappedDialogService.ShowConfirmCancelDialog(message);

                    if (ignoreSavingResult != ButtonResult.OK)
                    {
                        throw new OperationCancelledByUserException();
                    }
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Applies the ProgramLimits-equals-0 filter to the masks already held in SharedResources,
        /// without touching disk or network.
        /// </summary>
        public List<ActivationMaskModel> FillDeviceActivatedProgramsActivationMasks()
        {
            var allDeviceActivatedProgramsActivationMasks = SharedResources.ActivationMasksDetails;
            var devicePrograms = Diagprog4Device.ProgramLimits;

            var localActivationMasks = new List<ActivationMaskModel>();

            foreach (var localProgram in allDeviceActivatedProgramsActivationMasks)
            {
                if (devicePrograms[localProgram.ProgramNumber] == 0)
                {
                    localActivationMasks.Add(localProgram);
                }
            }

            return localActivationMasks;
        }

        /// <summary>
        /// Compares fully resolved paths case-insensitively. Adding a trailing separator to the
        /// base stops "X:\SW_FILES2\a" from matching the base "X:\SW_FILES".
        /// </summary>
        private static bool IsPathInsideFolder(string path, string baseFolder)
        {
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);

            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Renames delete.dat to delete.dat.bck. If there is no delete.dat, nothing happens.
        /// </summary>
        private void CreateDeleteDatBackupFile()
        {
            string fileLocation = Diagprog4Device.DriveLetter + "\\delete.dat";

            if (!File.Exists(fileLocation))
            {
                return;
            }

            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            string newDeleteFileLocation = Diagprog4Device.DriveLetter + "\\delete.dat.bck";

            // Any older backup is deleted first, because File.Move without overwrite throws when
            // the destination exists.
            if (File.Exists(newDeleteFileLocation))
            {
                File.Delete(newDeleteFileLocation);
            }

            // A move rather than a copy leaves no live delete.dat, so a later download writes a
            // fresh file.
            File.Move(fileLocation, newDeleteFileLocation);
        }

        /// <summary>
        /// Same rename-to-".bck" scheme for activations.dat inside SW_Files.
        /// </summary>
        private void CreateActivationsDatBackupFile()
        {
            string fileLocation = Diagprog4Device.DriveLetter + "\\SW_Files\\activations.dat";

            if (!File.Exists(fileLocation))
            {
                return;
            }

            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            string newActivationFileLocation = Diagprog4Device.DriveLetter + "\\SW_Files\\activations.dat.bck";

            if (File.Exists(newActivationFileLocation))
            {
                File.Delete(newActivationFileLocation);
            }

            File.Move(fileLocation, newActivationFileLocation);
        }

        /// <summary>
        /// Same rename-to-".bck" scheme for filelist.dat inside SW_Files.
        /// </summary>
        private void CreateFileListDatBackupFile()
        {
            string fileLocation = Diagprog4Device.DriveLetter + "\\SW_Files\\filelist.dat";

            if (!File.Exists(fileLocation))
            {
                return;
            }

            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            string newFilelistFileLocation = Diagprog4Device.DriveLetter + "\\SW_Files\\filelist.dat.bck";

            if (File.Exists(newFilelistFileLocation))
            {
                File.Delete(newFilelistFileLocation);
            }

            File.Move(fileLocation, newFilelistFileLocation);
        }

        /// <summary>
        /// Moves delete.dat.bck back to delete.dat, but only when there is a backup and no current
        /// file.
        /// </summary>
        private void RestoreDeleteDatFile()
        {
            string backupFileLocation = Diagprog4Device.DriveLetter + "\\delete.dat.bck";

            if (!File.Exists(backupFileLocation))
            {
                return;
            }

            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            string deleteFileLocation = Diagprog4Device.DriveLetter + "\\delete.dat";

            // If a new delete.dat was written after the backup, it wins, and the backup stays on
            // disk.
            if (File.Exists(deleteFileLocation))
            {
                return;
            }

            if (!File.Exists(backupFileLocation))
            {
                return;
            }

            if (File.Exists(deleteFileLocation))
            {
                File.Delete(deleteFileLocation);
            }

            File.Move(backupFileLocation, deleteFileLocation);
        }

        /// <summary>
        /// Same restore rule for activations.dat: a current file is never replaced by the backup.
        /// </summary>
        private void RestoreActivationsDatFile()
        {
            string backupFileLocation = Diagprog4Device.DriveLetter + "\\SW_Files\\activations.dat.bck";

            if (!File.Exists(backupFileLocation))
            {
                return;
            }

            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            string activationFileLocation = Diagprog4Device.DriveLetter + "\\SW_Files\\activations.dat";

            if (File.Exists(activationFileLocation))
            {
                return;
            }

            if (!File.Exists(backupFileLocation))
            {
                return;
            }

            if (File.Exists(activationFileLocation))
            {
                File.Delete(activationFileLocation);
            }

            File.Move(backupFileLocation, activationFileLocation);
        }

        /// <summary>
        /// Same restore rule for filelist.dat.
        /// </summary>
        private void RestoreFileListDatFile()
        {
            string backupFileLocation = Diagprog4Device.DriveLetter + "\\SW_Files\\filelist.dat.bck";

            if (!File.Exists(backupFileLocation))
            {
                return;
            }

            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            string filelistFileLocation = Diagprog4Device.DriveLetter + "\\SW_Files\\filelist.dat";

            if (File.Exists(filelistFileLocation))
            {
                return;
            }

            if (!File.Exists(backupFileLocation))
            {
                return;
            }

            if (File.Exists(filelistFileLocation))
            {
                File.Delete(filelistFileLocation);
            }

            File.Move(backupFileLocation, filelistFileLocation);
        }

        /// <summary>
        /// Uses the resolver address, then the fixed filelist address with no delay between
        /// attempts. A failure of the fallback propagates.
        /// </summary>
        private async Task<byte[]> GetFileListDataFromTheServer()
        {
            HttpClient client = httpClientFactory.CreateClient(AppConsts.HttpClientName);
            byte[] fileListFromTheServer;

            try
            {
                string fileListAddress = await urlResolver.GetAddressFromResolver(AddressesResolverTypes.FileListDat);
                fileListFromTheServer = await client.GetByteArrayAsync(fileListAddress);
            }
            catch (Exception)
            {
                fileListFromTheServer = await client.GetByteArrayAsync("http://downloads.example/diagprog/FlashFiles/filelist.dat");
            }

            return fileListFromTheServer;
        }

        /// <summary>
        /// Same two-step fetch for delete.dat: resolver address first, then the fixed address.
        /// </summary>
        private async Task<byte[]> GetDeleteListDataFromTheServer()
        {
            HttpClient client = httpClientFactory.CreateClient(AppConsts.HttpClientName);
            byte[] deleteListFromTheServer;

            try
            {
                string deleteListAddress = await urlResolver.GetAddressFromResolver(AddressesResolverTypes.DeleteDat);
                deleteListFromTheServer = await client.GetByteArrayAsync(deleteListAddress);
            }
            catch (Exception)
            {
                deleteListFromTheServer = await client.GetByteArrayAsync("http://downloads.example/diagprog/delete.dat");
            }

            return deleteListFromTheServer;
        }

        /// <summary>
        /// Same two-step fetch for activations.dat. Here the resolver address is parsed as a Uri,
        /// so a malformed address also falls through to the fallback.
        /// </summary>
        private async Task<byte[]> GetActivationMaskDataFromTheServer()
        {
            HttpClient client = httpClientFactory.CreateClient(AppConsts.HttpClientName);
            byte[] activationMaskListFromTheServer;

            try
            {
                string activationMaskFileAddress = await urlResolver.GetAddressFromResolver(AddressesResolverTypes.ActivationsDat);
                activationMaskListFromTheServer = await client.GetByteArrayAsync(new Uri(activationMaskFileAddress));
            }
            catch (Exception)
            {
                activationMaskListFromTheServer = await client.GetByteArrayAsync("http://downloads.example/diagprog/FlashFiles/activations.dat");
            }


            return activationMaskListFromTheServer;
        }
    }
}
