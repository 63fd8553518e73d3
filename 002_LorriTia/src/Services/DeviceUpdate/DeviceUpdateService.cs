/*
 * Checks whether a device's firmware is outdated, downloads and deletes the 'update.dpu' update
 * file on the device drive, and triggers the device to apply it. It also downloads, deletes and
 * reads the per-device activation file named after the device serial number. All of this works on
 * the static Diagprog4Device state: drive letter, serial number, free disk space and
 * initialization flag. Every write first checks the free-space threshold and afterwards lowers the
 * tracked free space. A locked file is turned into a user dialog whose answer comes back as one of
 * two exceptions. Server downloads fall back to other addresses when the resolved one fails.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Common;
using Common.Models;
using Common.Services;
using System.Diagnostics.CodeAnalysis;
using Common.Enums;
using Common.Exceptions;
using Prism.Services.Dialogs;
using LorriTia.Wrappers;

namespace LorriTia.Services.DeviceUpdate
{
    public class DeviceUpdateService : IDeviceUpdateService
    {
        private readonly ProductionUrlsResolvingService urlResolver;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly DialogServiceWrapper wrappedDialogService;

        public DeviceUpdateService(IHttpClientFactory httpClientFactory,
                                   ProductionUrlsResolvingService urlResolver,
                                   DialogServiceWrapper wrappedDialogService
                                   )
        {
            this.urlResolver = urlResolver;
            this.httpClientFactory = httpClientFactory;
            this.wrappedDialogService = wrappedDialogService;
        }

        /// <summary>
        /// Sends the device serial number and version to the compare endpoint and asks whether a
        /// newer build exists.
        /// </summary>
        public async Task<bool> DeviceCanBeUpdated(string serialNumber, VersionUpdateModel deviceVersion)
        {
            string compareDetailsURL = AppConsts.DP4UpdateComparerBaseURL;
            // For serial "123", Major 2, Minor 5, Release 7 and timestamp T, this builds
            // "?dp4sn=123&version=2.5&release=7&timestamp=T". Values are appended without URL
            // encoding.
            string argumets = $"?dp4sn={serialNumber}&version={deviceVersion.Major}.{deviceVersion.Minor}&release={deviceVersion.Release}&timestamp={deviceVersion.BuildTimestamp}";

            HttpClient client = httpClientFactory.CreateClient(AppConsts.HttpClientName);
            var response = await client.GetAsync(compareDetailsURL + argumets);
            // A non-success status throws HttpRequestException here, so the caller never gets
            // false for a server error.
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadAsAsync<UpdateDetailsCompareResultResponseModel>();

            // Returns true only when the server reports the device is not on the latest build.
            return result.IsLatest == false;
        }

        /// <summary>
        /// Writes the update package to the root of the device drive. The caller reads the outcome
        /// from the exception type: insufficient space, empty download, user chose to skip saving,
        /// or user cancelled.
        /// </summary>
        public async Task DownloadUpdateToDevice()
        {
            // The free-space threshold is enforced only once the device is initialized; before
            // that the write goes ahead unchecked.
            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            string locationAndFileName = Diagprog4Device.DriveLetter + "\\update.dpu";
            // The download tries the resolved address, then two fallbacks, and only the last
            // failure reaches this caller.
            byte[] updateDataFromTheServer = await GetUpdateFileDataFromTheServer();

            // An empty body is rejected before anything is written, so an existing update.dpu on
            // the device is left intact.
            if (updateDataFromTheServer.Length == 0)
            {
                throw new EmptyResponseException();
            }

            try
            {
                File.WriteAllBytes(locationAndFileName, updateDataFromTheServer);
                // The tracked free space is lowered by the size of the file actually on disk, so
                // later space checks in the same session account for it.
                Diagprog4Device.FreeDiskSpace -= new FileInfo(locationAndFileName).Length;

            }
            catch (IOException) // file locked/not available
            {
                // Only IOException is turned into a dialog; other write errors, such as access
                // denied, propagate unchanged.
                string message = "Error occured while saving 'update.dpu'. File is used by other process." + "\n" + "Would you like to continue without saving it?";
                ButtonResult ignoreSavingResult = await wrappedDialogService.ShowConfirmCancelDialog(message);

                // OK means "continue without the file" and is signalled by
                // UserWantToIgnoreMissingFileException; any other button becomes
                // OperationCancelledByUserException.
                if (ignoreSavingResult == ButtonResult.OK)
                {
                    throw new UserWantToIgnoreMissingFileException();
                }

                throw new OperationCancelledByUserException();
            }
        }

        /// <summary>
        /// Removes update.dpu from the device drive. A missing file is a no-op and any error is
        /// swallowed, so the call never throws.
        /// </summary>
        public void DeleteUpdateFromDevice()
        {
            try
            {
                string locationAndFileName = Diagprog4Device.DriveLetter + "\\update.dpu";

                if (!File.Exists(locationAndFileName))
                {
                    return;
                }

                File.Delete(locationAndFileName);
            }
            catch (Exception) // throws from File.Delete
            {
                // do not throw
            }
        }

        /// <summary>
        /// Sends the UPDATE_AND_RESTART command with the apply-and-restart parameter and no data
        /// bytes.
        /// </summary>
        public async Task PerformUpdateAndResetTheDevice()
        {
            // isWaitingForResponse is false, so the task completes once the command is sent,
            // without waiting for a reply from the device.
            await PlatformDiagprog4Device.ReadHidReport
            (
                new HidCommandModel()
                {
                    Command = (byte)DiagProdCommand.UPDATE_AND_RESTART,
                    Parameter = (ushort)DiagProdCommandParameter.APPLY_UPDATE_AND_RESTART,
                    DataCounter = 0
                },
                isWaitingForResponse: false
            );
        }

        /// <summary>
        /// Downloads the activation file "&lt;serial&gt;.dpp" to the device drive in three steps: a
        /// HEAD probe, the byte download, and the disk write. It throws the same set of exceptions
        /// as the update download.
        /// </summary>
        public async Task DownloadDeviceActivationFile()
        {
            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            // Step 1. Check that the request will be successful,
            // before we initiate the HttpClient request,
            // with already heavy big-data-file request.
            HttpClient client = httpClientFactory.CreateClient(AppConsts.HttpClientName);
            // The file name comes from Diagprog4Device.SerialNumber, so it must be set before this
            // runs.
            string activationFileName = Diagprog4Device.SerialNumber + ".dpp";
            string activationsBaseURL = string.Empty;

            try
            {
                // Any resolver failure is ignored, and a blank result falls back to the configured
                // activation server location.
                activationsBaseURL = await urlResolver.GetAddressFromResolver(AddressesResolverTypes.Activations);
            }
            catch (Exception)
            {
                // Use default address below.
            }

            if (string.IsNullOrWhiteSpace(activationsBaseURL) || string.IsNullOrEmpty(activationsBaseURL))
            {
                activationsBaseURL = AppConsts.ActivationFileServerLocation;
            }

            // The same URI is used for both the HEAD probe and the GET, so the checked address is
            // the one downloaded.
            var uriToTheUpdateDppFile = new Uri(Path.Combine(activationsBaseURL, activationFileName));
            var receivedResponse = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, uriToTheUpdateDppFile));

            if (!receivedResponse.IsSuccessStatusCode)
            {
                // A 404 gets its own exception so callers can tell a device with no activation
                // file apart from other HTTP failures.
                if (receivedResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    throw new ActivationFileNotFoundException();
                }
                throw new HttpClientRequestNotSuccessfulResponseException(
                    $"Error while getting data." + "\n" +
                    $"Server response code: {(int)receivedResponse.StatusCode}. Reason: {receivedResponse.ReasonPhrase}."
                    );
            }

            // Step 2. Download the activation file
            // from internet to the computer memory.
            byte[] fileBytes;

            try
            {
                // Only network-type failures and timeouts get one retry after the reconnection
                // delay; a second failure propagates.
                fileBytes = await client.GetByteArrayAsync(uriToTheUpdateDppFile);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is OperationCanceledException)
            {
                await Task.Delay(TimeSpan.FromSeconds(AppConsts.ReconnectionTimeInSeconds));
                fileBytes = await client.GetByteArrayAsync(uriToTheUpdateDppFile);
            }

            // Step 3. Write the file into disk
            // with a possibility for the user to cancel writing -
            // this method is async so the UI should still be responding,
            // therefore it is possible.

            try
            {
                string locationAndFileName = Path.Combine(Diagprog4Device.DriveLetter, activationFileName);

                File.WriteAllBytes(locationAndFileName, fileBytes);
                // The tracked free space is lowered by the downloaded byte count.
                Diagprog4Device.FreeDiskSpace -= fileBytes.Length;
            }
            catch (IOException) // file locked/not available
            {
                string message = "Error occured while saving activation file. File is used by other process." + "\n" + "Would you like to continue without saving it?";
                ButtonResult ignoreSavingResult = await wrappedDialogService.ShowConfirmCancelDialog(message);

                // OK means continue without the file (UserWantToIgnoreMissingFileException);
                // anything else cancels the operation.
                if (ignoreSavingResult == ButtonResult.OK)
                {
                    throw new UserWantToIgnoreMissingFileException();
                }

                throw new OperationCancelledByUserException();
            }
        }

        /// <summary>
        /// Deletes "&lt;serial&gt;.dpp" from the drive root, silently doing nothing if it is
        /// missing or cannot be removed.
        /// </summary>
        public void DeleteActivationFromDevice()
        {
            try
            {
                string locationAndFileName = Diagprog4Device.DriveLetter + "\\" + Diagprog4Device.SerialNumber + ".dpp";

                if (!File.Exists(locationAndFileName))
                {
                    return;
                }

                File.Delete(locationAndFileName);
            }
            catch (Exception)
            {
                // Do not throw.
            }
        }

        /// <summary>
        /// Reads the activation counter straight from the activation file on the device. A missing
        /// file throws from File.ReadAllBytes.
        /// </summary>
        public uint GetActivationCounterFromActivationFile()
        {
            string activatinFileName = Diagprog4Device.SerialNumber + ".dpp";
            string activationFilePath = Path.Combine(Diagprog4Device.DriveLetter, activatinFileName);

            var updateActivationFileBytes = File.ReadAllBytes(activationFilePath);
            // Reads four bytes starting at offset 282 in machine byte order. It throws if the file
            // holds fewer than 286 bytes.
            var activationCounter = System.BitConverter.ToUInt32(updateActivationFileBytes, 282);

            return activationCounter;
        }

        /// <summary>
        /// Fetches update.dpu with up to three attempts, each different: the resolver-provided
        /// address, then a fixed fallback address, then the secondary address constant.
        /// </summary>
        private async Task<byte[]> GetUpdateFileDataFromTheServer()
        {
            HttpClient client = httpClientFactory.CreateClient(AppConsts.HttpClientName);
            byte[] updateFileFromTheServer;

            try
            {
                // A resolver exception counts as a failed first attempt, just like a failed
                // download.
                string updateFileAddress = await urlResolver.GetAddressFromResolver(AddressesResolverTypes.UpdateDpu);
                updateFileFromTheServer = await client.GetByteArrayAsync(new Uri(updateFileAddress));
            }
            catch (Exception)
            {
                try
                {
                    // The reconnection delay is waited before each fallback, so a full failure
                    // costs two delays plus three requests.
                    await Task.Delay(TimeSpan.FromSeconds(AppConsts.ReconnectionTimeInSeconds));
                    updateFileFromTheServer = await client.GetByteArrayAsync(new Uri("http://downloads.example/diagprog/update.dpu"));
                }
                catch (Exception)
                {
                    await Task.Delay(TimeSpan.FromSeconds(AppConsts.ReconnectionTimeInSeconds));
                    // An exception from this last attempt is not caught and reaches
                    // DownloadUpdateToDevice.
                    updateFileFromTheServer = await client.GetByteArrayAsync(new Uri(AppConsts.DP4UpdateFileSecondaryURL));
                }
            }

            return updateFileFromTheServer;
        }
    }
}
