/*
 * Runs the device update screen. Once the view is navigated to, it checks the connected device and
 * offers any available update. It then downloads the update and activation files through the
 * device update service, and either commands the device to apply them and restart or tells the
 * user to use the SD card. The flow runs off the UI thread, so the status label, cancel caption
 * and region changes all go through the WPF dispatcher. Failures are logged and shown in an error
 * dialog, and then the view is removed from the content region. An uninitialized device is sent to
 * the initialization view instead.
 */
using Common;
using Common.Enums;
using Common.Exceptions;
using Common.Services;
using LorriTia.Services;
using LorriTia.Services.DeviceUpdate;
using LorriTia.Wrappers;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using IOException = System.IO.IOException;
        
namespace LorriTia.ViewModels
{
    /// <summary>
    /// Keeps no download state between runs: each navigation starts a fresh DownloadUpdate pass,
    /// whose outcome lives only in its local flags.
    /// </summary>
    public class DownloadUpdateViewModel : BindableBase, INavigationAware
    {
        private readonly IRegionManager regionManager;
        private readonly IDeviceUpdateService deviceUpdateService;
        private readonly DialogServiceWrapper wrappedDialogService;
        private readonly LogglyLogStorageService logService;
        private readonly DiagProg4RepairService repairService;

        public string Title => "Update downloader";

        public DownloadUpdateViewModel(IRegionManager regionManager, IDeviceUpdateService deviceUpdateService, 
            DialogServiceWrapper wrappedDialogService, LogglyLogStorageService logService, DiagProg4RepairService repairService)
        {
            this.regionManager = regionManager;
            this.deviceUpdateService = deviceUpdateService;
            this.wrappedDialogService = wrappedDialogService;
            this.logService = logService;
            this.repairService = repairService;
            // The async lambda lets a DelegateCommand start the cancel handler. The command only
            // raises the request and does not wait for the download flow to stop.
            CancelDeviceUpdateCommand = new DelegateCommand(async () => await HandleCancelDeviceUpdate());
        }

        public DelegateCommand CancelDeviceUpdateCommand { get; private set; }

        /// <summary>
        /// Backing field for the status label. ChangeProcessingMessage is the only writer in this
        /// class, and it always goes through the dispatcher.
        /// </summary>
        private string currentOperationLabelText = string.Empty;
        public string CurrentOperationLabelText
        {
            get { return currentOperationLabelText; }
            set { SetProperty(ref currentOperationLabelText, value); }
        }

        /// <summary>
        /// Starts as Cancel and is switched to Cancelling... by HandleCancelDeviceUpdate. Nothing
        /// in this class sets it back.
        /// </summary>
        private string cancelDeviceUpdateButtonText = "Cancel";
        public string CancelDeviceUpdateButtonText
        {
            get { return cancelDeviceUpdateButtonText; }
            set { SetProperty(ref cancelDeviceUpdateButtonText, value); }
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Task.Delay(1).ContinueWith starts DownloadUpdate on a thread-pool thread rather than
            // inside the navigation call, so every UI change in the flow has to be marshalled
            // through Application.Current.Dispatcher. The resulting task is not awaited, so errors
            // are handled by DownloadUpdate's own outer catch blocks.
            Task.Delay(1).ContinueWith((t) => DownloadUpdate());
        }

        /// <summary>
        /// Returning true lets Prism reuse the existing instance when this view is navigated to
        /// again, and OnNavigatedTo then starts another pass.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext) {}

        private async Task HandleCancelDeviceUpdate()
        {
            // The caption changes and the shared flag is raised. The flow reacts to it through
            // SharedResources.CancelOperationRequested and OperationCancelledByUserException.
            await Application.Current.Dispatcher.BeginInvoke(() =>
            {
                CancelDeviceUpdateButtonText = "Cancelling...";
            });
            // The flag is raised only after the caption update has run. Nothing in this class
            // clears it, so every later check in the flow sees the request.
            SharedResources.CancelOperationRequested = true;
        }

        /// <summary>
        /// Runs the whole update pass from top to bottom. Each step first sets the status label and
        /// then calls the device update service. Most failures log, show a dialog, remove the view
        /// and return early, while a few only leave a success flag false and let the pass continue.
        /// The two flags decide the closing branch: restart the device directly, ask for the SD
        /// card, or report that nothing was downloaded.
        /// </summary>
        private async Task DownloadUpdate()
        {
            try
            {
                await ChangeProcessingMessage("Checking device initialization status...");

                // An uninitialized device hands control to the initialization view. This pass then
                // returns without removing the view and skips the close at the end of the method.
                if (!Diagprog4Device.IsInitialized)
                {
                    await RunDeviceInitializer();
                    return;
                }

                if (Diagprog4Device.IsInitialized)
                {
                    await ChangeProcessingMessage("Checking if device can be updated...");

                    // The service decides whether an update exists from the device's serial number
                    // and software version.
                    bool deviceCanBeUpdated = await deviceUpdateService.DeviceCanBeUpdated(Diagprog4Device.SerialNumber, Diagprog4Device.SoftwareVersion);
                    bool userWantsToUpdateDevice = false;

                    if (deviceCanBeUpdated)
                    {
                        string message = "There is device update available.\nWould you like to download it now?";
                        // Only OK counts as consent. Any other result skips the update, but the
                        // activation file is still fetched below.
                        ButtonResult result = await wrappedDialogService.ShowConfirmCancelDialog(message);

                        if (result == ButtonResult.OK)
                        {
                            userWantsToUpdateDevice = true;
                        }
                    }

                    if (!deviceCanBeUpdated)
                    {
                        // With no update available, the service is asked to delete the update from
                        // the device before the pass moves on.
                        deviceUpdateService.DeleteUpdateFromDevice();
                        await ChangeProcessingMessage("Device up to date. Skipping update file download...");
                        // Keeps the up-to-date message on screen for two seconds before the next
                        // step replaces it.
                        await Task.Delay(TimeSpan.FromSeconds(2));
                    }

                    // These flags record which files the pass actually obtained and drive every
                    // decision after the downloads.
                    bool updateFileSuccessfulyDownloaded = false;
                    bool activationFileSuccessfulyDownloaded = false;

                    if(userWantsToUpdateDevice)
                    {
                        await ChangeProcessingMessage("Downloading update file...");

                        // Each failure caught here ends the pass, so the activation file is never
                        // attempted after a failed update download.
                        try
                        {
                            await deviceUpdateService.DownloadUpdateToDevice();
                            updateFileSuccessfulyDownloaded = true;
                        }
                        catch (EmptyResponseException ex)
                        {
                            await ShowErrorDialog(ex, "Program did not find the update file at appropriate address.\nDevice update is not possible.\nPlease try again later.");
                            await CloseDownloadUpdateView();
                            return;
                        }
                        catch (ArgumentException ex)
                        {
                            await ShowErrorDialog(ex, "Program did not find the update file at appropriate address.\nDevice update is not possible.\nPlease try again later.");
                            await CloseDownloadUpdateView();
                            return;
                        }
                        catch (InvalidOperationException ex)
                        {
                            await ShowErrorDialog(ex, "Application tried to download file from not existing location.\nDevice update is not possible.\nPlease try again later.");
                            await CloseDownloadUpdateView();
                            return;
                        }
                        catch (HttpRequestException ex)
                        {
                            await ShowErrorDialog(ex, "Request failed due to an underlying problem such as network connection, DNS failure, server certificate validation or timeout.\nDevice update is not possible.\nPlease try again later.");
                            await CloseDownloadUpdateView();
                            return;
                        }
                        catch (TaskCanceledException)
                        {
                            await ShowErrorDialog(null, "Connection to the server has been lost. Attempt to reconnect was unsuccessful.\nPlease try again later.");
                            await CloseDownloadUpdateView();
                            return;
                        }
                        catch (UserWantToIgnoreMissingFileException) 
                        {
                            // The user chose to continue without the file, so the pass goes on to
                            // the activation download with the flag still false.
                            updateFileSuccessfulyDownloaded = false;
                        }
                    }

                    // The activation file is fetched on every pass that gets this far, including
                    // when no update was offered or the user declined it.
                    await ChangeProcessingMessage("Downloading activation file...");

                    try
                    {
                        await deviceUpdateService.DownloadDeviceActivationFile();
                        activationFileSuccessfulyDownloaded = true;
                    }
                    catch (ActivationFileNotFoundException ex)
                    {
                        // A missing activation file is not fatal: after the dialog, the flag stays
                        // false and the pass carries on.
                        await ShowErrorDialog(ex, "Activation file for this device not found on the server.\nThis file will not be downloaded! Please try again later.");
                    }
                    catch (HttpClientRequestNotSuccessfulResponseException ex)
                    {
                        await ShowErrorDialog(ex, ex.Message);
                        await CloseDownloadUpdateView();
                        return;
                    }
                    catch (NotSupportedException ex)
                    {
                        await ShowErrorDialog(ex, "Server rejected file request.\nPlease try again later.");
                        await CloseDownloadUpdateView();
                        return;
                    }
                    catch (ArgumentException ex)
                    {
                        await ShowErrorDialog(ex, "Program did not find the activation file at appropriate address.\nPlease try again later.");
                        await CloseDownloadUpdateView();
                        return;
                    }
                    catch (System.IO.PathTooLongException ex)
                    {
                        // This catch and the DirectoryNotFoundException one sit above the
                        // IOException catch because both types derive from IOException. The
                        // compiler rejects a derived catch placed after its base.
                        await ShowErrorDialog(ex, "Can not save a file at specified path or file name exceed the system-defined maximum length.\nPlease try again later.");
                        await CloseDownloadUpdateView();
                        return;
                    }
                    catch (System.IO.DirectoryNotFoundException ex)
                    {
                        await ShowErrorDialog(ex, "Tried to save file at not existing path\nPlease try again later.");
                        await CloseDownloadUpdateView();
                        return;
                    }
                    catch (IOException ex)
                    {
                        await ShowErrorDialog(ex, "It was not possible to save activation file in the specified directory.\nMake sure writing to the specified location is allowed.");
                        await CloseDownloadUpdateView();
                        return;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        await ShowErrorDialog(null, "Not enough permissions to save activation file in selected folder.\nDid you run the application as an administrator?");
                        await CloseDownloadUpdateView();
                        return;
                    }
                    catch (System.Security.SecurityException ex)
                    {
                        await ShowErrorDialog(ex, "Not enough permissions to save activation file in selected folder.\nDid you run the application as an administrator?");
                        await CloseDownloadUpdateView();
                        return;
                    }
                    catch (InvalidOperationException ex)
                    {
                        await ShowErrorDialog(ex, "Application tried to download file from not existing location.\nPlease try again later.");
                        await CloseDownloadUpdateView();
                        return;
                    }
                    catch (HttpRequestException ex)
                    {
                        await ShowErrorDialog(ex, "Request failed due to an underlying problem such as network connection, DNS failure, server certificate validation or timeout.\nPlease try again later.");
                        await CloseDownloadUpdateView();
                        return;
                    }
                    catch (TaskCanceledException ex)
                    {
                        await ShowErrorDialog(ex, "Connection to the server has been lost. Attempt to reconnect was unsuccessful.\nPlease try again later.");
                        await CloseDownloadUpdateView();
                        return;
                    }
                    catch (UserWantToIgnoreMissingFileException)
                    {
                        // As with the update file, the user accepted continuing without it, so the
                        // pass carries on.
                        activationFileSuccessfulyDownloaded = false;
                    }

                    if (activationFileSuccessfulyDownloaded)
                    {
                        // Zero is only a starting value: every read failure below returns before
                        // the comparison is made.
                        uint activationFileActivationCounter = 0;

                        await ChangeProcessingMessage("Getting required data from activation file...");

                        try
                        {
                            // The same ordering rule applies to these catches: the
                            // IOException-derived types must come before IOException itself.
                            activationFileActivationCounter = deviceUpdateService.GetActivationCounterFromActivationFile();
                        }
                        catch (ArgumentException ex)
                        {
                            await ShowErrorDialog(ex, "Activation file was downloaded but can not be read correctly.\nPlease try again later.");
                            await CloseDownloadUpdateView();
                            return;
                        }
                        catch (System.IO.PathTooLongException ex)
                        {
                            await ShowErrorDialog(ex, "Can not read activation file\nSpecified path or file name exceed the system-defined maximum length.\nPlease try again later.");
                            await CloseDownloadUpdateView();
                            return;
                        }
                        catch (System.IO.DirectoryNotFoundException ex)
                        {
                            await ShowErrorDialog(ex, "Can not read activation file\nSpecified path is invalid (eg. not mapped drive or unsupported external drive).\nPlease try again later.");
                            await CloseDownloadUpdateView();
                            return;
                        }
                        catch (IOException ex)
                        {
                            await ShowErrorDialog(ex, "It was not possible to read data from the specified directory.\nMake sure reading from the specified location is allowed.");
                            await CloseDownloadUpdateView();
                            return;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            await ShowErrorDialog(null, "Not enough permissions to read activation file from appropriate folder.\nDid you run the application as an administrator?");
                            await CloseDownloadUpdateView();
                            return;
                        }
                        catch (System.Security.SecurityException ex)
                        {
                            await ShowErrorDialog(ex, "Not enough permissions to read activation file from appropriate folder.\nDid you run the application as an administrator?");
                            await CloseDownloadUpdateView();
                            return;
                        }
                        catch (NotSupportedException ex)
                        {
                            await ShowErrorDialog(ex, "Can not read activation file: invalid path format.\nPlease try again later.");
                            await CloseDownloadUpdateView();
                            return;
                        }

                        // Equal counters make the service delete the activation from the device,
                        // and the file is treated as not downloaded. Example: the device reports 7
                        // and the file holds 7, so it is deleted and the flag becomes false. If
                        // the file holds 8, it is kept and the flag stays true.
                        if (activationFileActivationCounter == Diagprog4Device.ActivationCounter)
                        {
                            deviceUpdateService.DeleteActivationFromDevice();
                            activationFileSuccessfulyDownloaded = false;
                        }
                    }

                    // Without a user-selected drive, the app commands the update and restart
                    // itself. Example: the update was downloaded but the counter check cleared the
                    // activation flag, so the message mentions only the update file.
                    if ((activationFileSuccessfulyDownloaded || updateFileSuccessfulyDownloaded) && !Diagprog4Device.DriveLetterSelectedByUser)
                    {
                        string message = string.Empty;

                        if (activationFileSuccessfulyDownloaded && updateFileSuccessfulyDownloaded)
                        {
                            message = "Update file and activation file successfuly downloaded.\n" +
                                "DiagProg4 will be restarted now.";
                        }
                        else if (activationFileSuccessfulyDownloaded)
                        {
                            message = "Activation file successfuly downloaded.\n" +
                                "DiagProg4 will be restarted now.";
                        }
                        else if (updateFileSuccessfulyDownloaded)
                        {
                            message = "Update file successfuly downloaded.\n" +
                                "DiagProg4 will be restarted now.";
                        }

                        // The user must confirm this message before the update command is sent.
                        await wrappedDialogService.ShowConfirmDialog(message);

                        await ChangeProcessingMessage("Sending command to update the device...\nDevice will be restarted after successful update.");
                        try
                        {
                            await deviceUpdateService.PerformUpdateAndResetTheDevice();
                        }
                        catch (CouldNotGetValidResponseFromTheDeviceException)
                        {
                            // Rethrown so the outer catch runs the repair service instead of the
                            // generic failure dialog below.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is shown but does not stop the pass, and the
                            // connection is still closed next.
                            await ShowErrorDialog(ex, "Forcing device to perform update and restart was unsuccessful.\nDisconnect the device from the power supply and check if it updates itself.");
                        }

                        await ChangeProcessingMessage("Closing device connection...");
                        try
                        {
                            // The direct handler is closed and disposed after the update command
                            // whether that command succeeded or not.
                            PlatformDiagprog4Device.DeviceDirectHandler.CloseDevice();
                            PlatformDiagprog4Device.DeviceDirectHandler.Dispose();
                        }
                        catch (Exception ex)
                        {
                            await ShowErrorDialog(ex, "Closing device connection was unsuccessful.\nDisconnect the device from the power supply and re-initialize it in application.");
                        }

                        // Returns here so the SD-card and nothing-downloaded branches below do not
                        // also run.
                        await CloseDownloadUpdateView();
                        return;
                    }

                    // With a user-selected drive, the user is asked to insert the SD card and
                    // restart the device, rather than the app commanding it. This branch is
                    // skipped once a cancel has been requested.
                    if ((activationFileSuccessfulyDownloaded || updateFileSuccessfulyDownloaded) && Diagprog4Device.DriveLetterSelectedByUser && !SharedResources.CancelOperationRequested)
                    {
                        string message = string.Empty;

                        if (activationFileSuccessfulyDownloaded && updateFileSuccessfulyDownloaded)
                        {
                            message = "Update file and activation file successfuly downloaded.\n" +
                                "Insert SD card with downloaded files in DiagProg4 and restart device.";
                        }
                        else if (activationFileSuccessfulyDownloaded)
                        {
                            message = "Activation file successfuly downloaded.\n" +
                                "Insert SD card with activation file in DiagProg4 and restart device.";
                        }
                        else if (updateFileSuccessfulyDownloaded)
                        {
                            message = "Update file successfuly downloaded.\n" +
                                "Insert SD card with update file in DiagProg4 and restart device.";
                        }

                        await wrappedDialogService.ShowConfirmDialog(message);
                    }

                    // Reached when the update was unavailable, declined or ignored, and the
                    // activation file was missing, ignored or matched the device counter.
                    if (!activationFileSuccessfulyDownloaded && !updateFileSuccessfulyDownloaded)
                    {
                        string message = "Update and activation file have not been downloaded. There is no need to update the device.";
                        await wrappedDialogService.ShowConfirmDialog(message);
                    }
                    
                }

                // Normal end of the pass. The close at the end of the method runs again
                // afterwards, finds no matching view and removes nothing.
                await CloseDownloadUpdateView();
            }
            catch (OperationCancelledByUserException)
            {
                await wrappedDialogService.ShowConfirmDialog("Operation cancelled by user!");
            }
            catch (InsufficientDiskSpaceException)
            {
                await ShowErrorDialog(null, "Insufficient disk space!");
            }
            catch (CouldNotGetValidResponseFromTheDeviceException)
            {
                // Reached when the device gives no valid response, including the rethrow from the
                // update command. The repair service runs before the view closes.
                await ChangeProcessingMessage("Trying to fix problems with initialization...");
                await repairService.Repair();
            }
            catch (Exception ex)
            {
                // Lets any other failure be logged and shown rather than escaping the background
                // task.
                await ShowErrorDialog(ex, "Unexpected error occurred!\nOur team has been informed about the problem and will take a look at it.");
            }

            // Runs after each outer catch and after the normal path. The early returns inside the
            // try skip it.
            await CloseDownloadUpdateView();
        }

        /// <summary>
        /// Removes this screen by matching each view's ToString text against DownloadUpdateView;
        /// for a view that does not override ToString, that text is its type name. SingleOrDefault
        /// allows at most one match, and with none the region is left unchanged. It runs on the
        /// dispatcher because region views belong to the UI thread.
        /// </summary>
        private async Task CloseDownloadUpdateView()
        {
            await Application.Current.Dispatcher.BeginInvoke(() =>
            {
                object? viewToRemove = regionManager.Regions[RegionNames.ContentRegion].Views.Where(t => t.ToString().Contains("DownloadUpdateView")).SingleOrDefault();

                if (viewToRemove != null)
                {
                    regionManager.Regions[RegionNames.ContentRegion].Remove(viewToRemove);
                }
            });
        }

        private async Task RunDeviceInitializer()
        {
            // DeviceUpdate is passed under ViewToNavigateAfterInitialization as the view to return
            // to once initialization finishes.
            NavigationParameters navigationParams = new NavigationParameters() { { "ViewToNavigateAfterInitialization", ViewsAvailableForNavigation.DeviceUpdate } };

            // Navigation is requested through the dispatcher because this method runs on the
            // background thread started in OnNavigatedTo.
            await Application.Current.Dispatcher.BeginInvoke(() =>
            {
                regionManager.RequestNavigate(RegionNames.ContentRegion, "DeviceInitializationView", navigationParams);
            });
        }

        private async Task ChangeProcessingMessage(string newProcessingMesage)
        {
            // Awaiting the dispatcher operation makes each message appear before the next service
            // call starts.
            await Application.Current.Dispatcher.BeginInvoke(() =>
            {
                CurrentOperationLabelText = newProcessingMesage;
            });
        }

        /// <summary>
        /// Logs first and then shows the dialog. The exception may be null and is handed to the log
        /// service as given. No caller in this class passes additionalInfos, so it stays empty.
        /// </summary>
        private async Task ShowErrorDialog(Exception? exception, string errorMessage, string additionalInfos = "")
        {
            logService.StoreExceptionDetails(exception, additionalInfos);
            await wrappedDialogService.ShowErrorDialog(errorMessage);
        }
    }
}
