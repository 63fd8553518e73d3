/*
 * Sends support data from the device to a server behind a WPF view in a Prism region: it makes
 * sure the device is initialized, asks it to write fresh logs to its card, waits for the card's
 * drive, uploads the .log files and deletes them after a "Done" reply, then uploads a binary
 * activation-data file built from device counters and limits. Send runs the steps on a background
 * thread and moves each label or region change onto the UI dispatcher. Cancel only sets the shared
 * SharedResources flag, which Send and SendLogFiles check between steps. Every path ends by
 * removing the view.
 */
using Common;
using Common.Enums;
using Common.Exceptions;
using Common.Models;
using Common.Services;

using LorriTia.Services;
using LorriTia.Wrappers;

using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace LorriTia.ViewModels
{
    /// <summary>
    /// Navigation target that starts its work as soon as it is shown. Each arrival through
    /// OnNavigatedTo starts a new Send run from the first step.
    /// </summary>
    public class SupportDataSendingViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Used both to send the user to the initialization view and to remove this view from
        /// ContentRegion when Send ends.
        /// </summary>
        private readonly IRegionManager regionManager;
        /// <summary>
        /// Both dialog calls are awaited, so later steps run only after the returned task
        /// completes.
        /// </summary>
        private readonly DialogServiceWrapper wrappedDialogService;
        /// <summary>
        /// Receives exception details through ShowErrorDialog, so each error dialog shown here also
        /// makes a log-service call.
        /// </summary>
        private readonly LogglyLogStorageService logService;
        /// <summary>
        /// Called only when Send catches CouldNotGetValidResponseFromTheDeviceException, to try to
        /// repair initialization.
        /// </summary>
        private readonly DiagProg4RepairService repairService;

        public string Title { get { return "Support data"; } }


        #region CancelSendingDataCommand
        /// <summary>
        /// Bound to the cancel button. It stops nothing directly; it raises the shared flag that
        /// Send polls at fixed points.
        /// </summary>
        public DelegateCommand CancelSendingDataCommand { get; private set; }
        #endregion


        #region CurrentOperationLabelText
        /// <summary>
        /// Backing field for the progress label. ChangeProcessingMessage is its only writer, and it
        /// writes through the dispatcher.
        /// </summary>
        private string currentOperationLabelText = string.Empty;
        #endregion


        #region CancelSendingDataButtonText
        /// <summary>
        /// Backing field for the cancel button caption. It is switched to "Cancelling..." once
        /// cancel is pressed and is never set back here.
        /// </summary>
        private string cancelSendingDataButtonText = "Cancel";
        #endregion

        public SupportDataSendingViewModel(IRegionManager regionManager, DialogServiceWrapper wrappedDialogService,
                LogglyLogStorageService logService, DiagProg4RepairService repairService)
        {
            this.regionManager = regionManager;
            this.wrappedDialogService = wrappedDialogService;
            this.logService = logService;
            this.repairService = repairService;

            // The async lambda makes the command fire-and-forget: the click returns at once while
            // the caption change is queued to the dispatcher.
            CancelSendingDataCommand = new DelegateCommand(async () => await HandleCancelSendingData());
        }



        public string CurrentOperationLabelText
        {
            get { return currentOperationLabelText; }
            // SetProperty raises PropertyChanged only when the value differs, so setting the same
            // message twice does not refresh bindings.
            set { SetProperty(ref currentOperationLabelText, value); }
        }
        public string CancelSendingDataButtonText
        {
            get { return cancelSendingDataButtonText; }
            set { SetProperty(ref cancelSendingDataButtonText, value); }
        }


        /// <summary>
        /// Task.Delay(1).ContinueWith hands Send to a thread-pool continuation, so OnNavigatedTo
        /// returns and navigation finishes before any work starts. The task Send returns is not
        /// awaited, and the UI is touched only through Dispatcher calls.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            Task.Delay(1).ContinueWith(t => Send());
        }
        /// <summary>
        /// Returning true lets Prism reuse an existing instance of this view instead of creating a
        /// new one for each navigation.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) { return true; }
        public void OnNavigatedFrom(NavigationContext navigationContext) { }





        /// <summary>
        /// Cancellation is a request, not an abort. The caption changes right away, but the running
        /// step finishes first. During the drive poll the sequence stops at the next one-second
        /// check, and during a blocking upload it stops only after the call returns.
        /// </summary>
        private async Task HandleCancelSendingData()
        {
            await Application.Current.Dispatcher.BeginInvoke(() =>
            {
                CancelSendingDataButtonText = "Cancelling...";
            });

            // The flag lives in SharedResources and outlives this view, so a stale true would
            // cancel whatever operation checks it next. That is why each checkpoint clears it
            // before throwing.
            SharedResources.CancelOperationRequested = true;
        }




        /// <summary>
        /// The steps run in a fixed order, with cancel checks after log creation, after the drive
        /// wait and after the log upload. No check comes before or during the activation upload, so
        /// a cancel pressed then is cleared by finally without stopping that upload.
        /// </summary>
        private async Task Send()
        {
            try
            {
                await ChangeProcessingMessage("Checking device initialization status...");
                // An uninitialized device sends the user to the initialization view instead. The
                // return still passes through finally, which removes this view.
                if (!Diagprog4Device.IsInitialized)
                {
                    await RunDeviceInitializer();
                    return;
                }


                if (Diagprog4Device.IsInitialized)
                {
                    // With a manually chosen drive no STORE_LOG request is sent. The user confirms
                    // the notice, and the sequence goes on to upload whatever .log files already
                    // exist there.
                    if (Diagprog4Device.DriveLetterSelectedByUser)
                    {
                        const string message = "SD card was not found in the device but selected by user manually.\n" +
                                                                     "New log files won't be created. Only previously created will be send (if any).";
                        await wrappedDialogService.ShowConfirmDialog(message);
                    }
                    else
                    {
                        await ChangeProcessingMessage("Creating newest log files...");
                        try
                        {
                            // Raised before the request so the poll below keeps waiting until the
                            // card's drive is ready again. CreateNewestLogFile swallows device
                            // errors, so even a failed request leaves the flag set, and the poll
                            // decides when to continue.
                            Diagprog4Device.SupportDataIsBeingCreatedByDevice = true;

                            await CreateNewestLogFile();
                        }
                        catch (InsufficientDiskSpaceException)
                        {
                            // InsufficientDiskSpaceException comes from the free-space check in
                            // CreateNewestLogFile, before any command is sent. The close here is
                            // repeated by finally.
                            await ShowErrorDialog(null, "Insufficient disk space!");
                            await CloseSupportDataSendingView();
                            return;
                        }
                    }

                    // First checkpoint. Clearing the flag before throwing keeps the shared value
                    // false once this cancel has been handled.
                    if (SharedResources.CancelOperationRequested)
                    {
                        SharedResources.CancelOperationRequested = false;
                        throw new OperationCancelledByUserException();
                    }

                    await ChangeProcessingMessage("Reading log files...");

                    string rootPath = Path.GetPathRoot(Diagprog4Device.DriveLetter);
                    DriveInfo drive;

                    // Polls once a second until a drive whose name starts with the root of
                    // DriveLetter is present and ready: "E:\Logs" gives root "E:\", which matches
                    // DriveInfo.Name "E:\". When the flag is already false the body still runs
                    // once, adding a one-second delay. A cancel request ends the wait at once.
                    do
                    {
                        // SingleOrDefault returns null while no drive with that root exists, for
                        // example while the device is writing logs. The loop then simply waits
                        // another second.
                        drive = DriveInfo.GetDrives().Where(d => d.Name.StartsWith(rootPath)).SingleOrDefault();
                        if (drive != null && drive.IsReady)
                        {
                            Diagprog4Device.SupportDataIsBeingCreatedByDevice = false;
                        }

                        await Task.Delay(TimeSpan.FromSeconds(1));
                    }
                    while (Diagprog4Device.SupportDataIsBeingCreatedByDevice && !SharedResources.CancelOperationRequested);

                    // The poll ends early on a cancel request, and this check turns that request
                    // into the cancellation exception.
                    if (SharedResources.CancelOperationRequested)
                    {
                        SharedResources.CancelOperationRequested = false;
                        throw new OperationCancelledByUserException();
                    }

                    await ChangeProcessingMessage("Preparing log files...");
                    // A false result covers an empty folder, any handled read, upload or delete
                    // error, and a server answer without "Done". In all these cases the sequence
                    // continues to the activation data, while cancellation and a lost device leave
                    // by exception.
                    bool successfullySentLogFiles = await SendLogFiles();

                    if (SharedResources.CancelOperationRequested)
                    {
                        SharedResources.CancelOperationRequested = false;
                        throw new OperationCancelledByUserException();
                    }

                    await ChangeProcessingMessage("Preparing activation data files with limits...");
                    // Runs even when the log upload failed, so activation data can still be sent
                    // on its own.
                    bool successfullySentActivationDataFiles = await SendActivationDataFiles();

                    // Both results feed one summary dialog at the end. Any error dialogs already
                    // shown by the send methods come before it.
                    await InformUserAboutProccessOnFinish(successfullySentLogFiles, successfullySentActivationDataFiles);
                }
            }

            catch (DeviceNotFoundException)
            {
                // Raised by SendLogFiles when the device stops reporting initialized while files
                // are being prepared. The view closes without a message.
                await CloseSupportDataSendingView();
            }

            catch (OperationCancelledByUserException)
            {
                // The confirm dialog is awaited before finally closes the view.
                await wrappedDialogService.ShowConfirmDialog("Operation cancelled by user!");
            }

            catch (CouldNotGetValidResponseFromTheDeviceException)
            {
                // The label shows the repair step while Repair runs with the view still open.
                // Finally removes the view after Repair completes.
                await ChangeProcessingMessage("Trying to fix problems with initialization...");
                await repairService.Repair();
            }

            catch (Exception ex)
            {
                // Anything not handled above is passed with its exception to the log service and
                // shown with a generic message.
                await ShowErrorDialog(ex, "Unexpected error occurred!\n" +
                                          "Our team has been informed about the problem and will take a look at it.");
            }

            finally
            {
                // Runs on every exit, including the early return after starting initialization and
                // the paths that already closed the view. Removing twice is harmless because
                // CloseSupportDataSendingView does nothing once the view is gone from the region.
                // The main window's SD card polling resumes, and a cancel pressed after the last
                // checkpoint does not cancel the next operation.
                Diagprog4Device.SupportDataIsBeingCreatedByDevice = false;
                SharedResources.CancelOperationRequested = false;
                await CloseSupportDataSendingView();
            }
        }



        /// <summary>
        /// Runs on the dispatcher because the region and its views belong to the UI thread. Views
        /// are matched by ToString containing the view name, which for a type that does not
        /// override ToString is its full type name. SingleOrDefault gives null once the view is
        /// gone and throws if two matching views are present.
        /// </summary>
        private async Task CloseSupportDataSendingView()
        {
            await Application.Current.Dispatcher.BeginInvoke(() =>
            {
                var viewToRemove = regionManager.Regions[RegionNames.ContentRegion]
                                                     .Views
                                                     .Where(v => v.ToString().Contains("SupportDataSendingView"))
                                                     .SingleOrDefault();
                if (viewToRemove != null)
                {
                    regionManager.Regions[RegionNames.ContentRegion].Remove(viewToRemove);
                }
            });
        }



        private async Task RunDeviceInitializer()
        {
            // Names this view under ViewToNavigateAfterInitialization. If the initializer navigates back
            // here, OnNavigatedTo starts Send from the beginning.
            var navigationParams = new NavigationParameters()
            {
                { "ViewToNavigateAfterInitialization", ViewsAvailableForNavigation.SupportDataSending }
            };

            // Issued on the UI thread. Awaiting the dispatcher operation waits only until the
            // queued RequestNavigate call has run.
            await Application.Current.Dispatcher.BeginInvoke(() =>
            {
                regionManager.RequestNavigate(RegionNames.ContentRegion, "DeviceInitializationView", navigationParams);
            });
        }


        /// <summary>
        /// Returns true only when files were found, opened, uploaded, answered with "Done" and
        /// deleted. Each handled error shows a dialog and returns false.
        /// OperationCancelledByUserException and DeviceNotFoundException are not caught here and
        /// reach Send.
        /// </summary>
        private async Task<bool> SendLogFiles()
        {
            bool logFileObtainedSuccessfully = true;
            string[] logFiles = default;
            // Stays null until the array is created. The finally below relies on that to tell
            // "nothing opened yet" from "some files opened".
            DataUploadModel[] preparedFiles = default;
            byte[] serverResponse = default;
            try
            {
                try
                {
                    // Only the top directory of the drive path is searched; files in subfolders
                    // are not included.
                    logFiles = Directory.GetFiles(Diagprog4Device.DriveLetter, "*.log");
                    // With no files found, the user gets a notice and the method returns false
                    // without contacting the server.
                    if (logFiles.Count() == 0)
                    {
                        const string message = "0 logs found.\n" +
                                                                "Skipping sending logs.";
                        await wrappedDialogService.ShowConfirmDialog(message);
                        return false;
                    }

                    preparedFiles = new DataUploadModel[logFiles.Count()];

                    // The counter is 1-based and gives both the form-field name and the array
                    // slot, so the second file becomes "ufile2" in preparedFiles[1] and every
                    // field name is distinct.
                    int counter = 1;
                    foreach (string logFile in logFiles)
                    {
                        // Checked before each file is opened. Streams already opened are closed by
                        // the finally when the exception leaves.
                        if (SharedResources.CancelOperationRequested)
                        {
                            SharedResources.CancelOperationRequested = false;
                            throw new OperationCancelledByUserException();
                        }

                        // A device lost during preparation raises DeviceNotFoundException, which
                        // Send handles by closing the view without a dialog.
                        if (!Diagprog4Device.IsInitialized)
                        {
                            throw new DeviceNotFoundException();
                        }

                        // GetFiles returns distinct paths, so IndexOf matches counter - 1. The
                        // third of five files shows "Log 3 of 5".
                        await ChangeProcessingMessage($"Preparing log file: {logFile}\n" +
                                                    $"Log {Array.IndexOf(logFiles, logFile) + 1} of {logFiles.Length}");

                        // The stream stays open through the upload and is closed either before
                        // deletion or in the finally. If a later OpenRead throws, the slots not
                        // yet filled are null, which is why the finally uses ?. on each entry.
                        var fs = File.OpenRead(logFile);
                        var fileToPrepare = new DataUploadModel()
                        {
                            Name = "ufile" + counter.ToString(),
                            Filename = Path.GetFileName(logFile),
                            ContentType = "application/octet-stream",
                            Stream = fs
                        };


                        preparedFiles[counter - 1] = fileToPrepare;

                        counter++;
                    }
                }
                catch (PathTooLongException e)
                {
                    await ShowErrorDialog(e, "Specified path or file name exceed the system-defined maximum length.");
                    return false;
                }
                catch (FileNotFoundException e)
                {
                    await ShowErrorDialog(e, "Log file vanished when trying to open!\n" +
                                                     "Skipping sending log files.");
                    return false;
                }
                catch (DirectoryNotFoundException e)
                {
                    const string message = "The directory where the log files should be located does not exist.\n" +
                                                              "Skipping sending log files.";
                    await ShowErrorDialog(e, message);
                    return false;
                }
                catch (IOException e)
                {
                    // This handler comes after FileNotFoundException, DirectoryNotFoundException
                    // and PathTooLongException, which derive from IOException. C# rejects a catch
                    // that an earlier one already covers, so this order must stay.
                    const string message = "It was not possible to read log files from the specified directory.\n" +
                                                              "Make sure reading from the specified location is allowed.";
                    await ShowErrorDialog(e, message);
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    // Passes null instead of the exception, so the log-service call made for this
                    // dialog gets no exception object.
                    await ShowErrorDialog(null, "Not enough permissions to read log files in selected folder.\n" +
                                                           "Did you run the application as an administrator?");
                    return false;
                }
                catch (ArgumentException e)
                {
                    await ShowErrorDialog(e, "Could not create the correct path to the log folder.\n" +
                                                     "Skipping sending log files.");
                    return false;
                }
                catch (NotSupportedException e)
                {
                    await ShowErrorDialog(e, "Could not create the correct path to the log folder.\n" +
                                                     "Skipping sending log files.");
                    return false;
                }
                catch (InvalidCastException e)
                {
                    await ShowErrorDialog(e, "Program was not able to cast log specification into a supported string.\n" +
                                                     "Skipping sending log files.");
                    return false;
                }
                catch (IndexOutOfRangeException e)
                {
                    const string message = "Log file vanished while processing!\n" +
                                                              "Skipping sending log files.";
                    await ShowErrorDialog(e, message);
                    return false;
                }


                try
                {
                    // The same three values are sent with the activation upload, so the server
                    // receives identical device and version fields for both.
                    var additionalInfos = new NameValueCollection
                    {
                        { "dp4sn", Diagprog4Device.SerialNumber },
                        { "UpdateVer", Diagprog4Device.SoftwareVersion.SoftwareVersionAsString },
                        { "AppVer", "2.24.01.23" }
                    };

                    await ChangeProcessingMessage("Uploading log files to server and waiting for response...");
                    // The upload is a synchronous call that blocks this background thread until
                    // the server answers or fails, so the cancel button cannot interrupt it.
                    serverResponse = FenvabexServerUploader.UploadLogFiles(preparedFiles, additionalInfos);
                }
                catch (WebException e)
                {
                    await ShowErrorDialog(e, "Server not responded in required time.\n" +
                                                     "Skipping sending logs.\n" +
                                                     "Please try again later.");
                    return false;
                }
                catch (NotSupportedException e)
                {
                    await ShowErrorDialog(e, "Server rejected log data.\n" +
                                                     "Skipping sending logs.\n" +
                                                     "Please try again later.");
                    return false;
                }
                catch (ArgumentException e)
                {
                    await ShowErrorDialog(e, "Not all neccesary informations were provided.\n" +
                                                     "Skipping sending logs.\n" +
                                                     "Please try again later.");
                    return false;
                }
                catch (UriFormatException e)
                {
                    await ShowErrorDialog(e, "Requested server URL was invalid.\n" +
                                                     "Skipping sending logs.\n" +
                                                     "Please try again later.");
                    return false;
                }
                catch (SecurityException e)
                {
                    await ShowErrorDialog(e, "Server rejected connection due to lack of required permissions.\n" +
                                                     "Skipping sending logs.\n" +
                                                     "Please try again later.");
                    return false;
                }
                catch (IOException e)
                {
                    await ShowErrorDialog(e, "The file or directory is corrupt and unreadable and can not be uploaded.\n" +
                                                    "Skipping sending logs.");
                    return false;
                }


                // Encoding.UTF8.GetString throws ArgumentNullException for a null response, and
                // the ArgumentException handler below reports that as an invalid server response.
                try
                {
                    // Logs are deleted only when the decoded response contains "Done"; any other
                    // response leaves every file on the card and counts as not sent.
                    if (Encoding.UTF8.GetString(serverResponse).Contains("Done"))
                    {
                        // Streams are closed before deleting because a file opened with
                        // File.OpenRead cannot be deleted while it is open. The finally closes
                        // them again, which an already closed stream tolerates.
                        foreach (DataUploadModel file in preparedFiles)
                        {
                            file.Stream.Close();
                        }

                        foreach (string logFile in logFiles)
                        {
                            // A cancel here stops deletion partway through. Earlier files are gone
                            // and counted, while later ones stay on the card and are picked up by
                            // the next run.
                            if (SharedResources.CancelOperationRequested)
                            {
                                SharedResources.CancelOperationRequested = false;
                                throw new OperationCancelledByUserException();
                            }

                            // The size is read before deleting, because FileInfo.Length throws
                            // FileNotFoundException once the file is gone. Adding it to
                            // FreeDiskSpace keeps the tracked free space, which
                            // CreateNewestLogFile compares with the minimum, in step with the card
                            // without asking the device.
                            long fileLenght = new FileInfo(logFile).Length;
                            File.Delete(logFile);

                            Diagprog4Device.FreeDiskSpace += fileLenght;
                        }
                    }
                    else
                    {
                        // The files stay on the card and no dialog is shown here; only the final
                        // summary reports this failure.
                        logFileObtainedSuccessfully = false;
                    }
                }
                catch (ArgumentException e)
                {
                    const string message = "Invalid response from the server.\n" +
                                                              "Log files will not be deleted.\n" +
                                                              "Skipping sending log files.";
                    await ShowErrorDialog(e, message);
                    return false;
                }
                catch (SecurityException e)
                {
                    const string message = "Operating system blocked access to log files.\n" +
                                                              "Log files will not be deleted.\n" +
                                                              "Skipping sending log files.";
                    await ShowErrorDialog(e, message);
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    await ShowErrorDialog(null, "Not enough permissions to read files in selected folder.\n" +
                                                           "Did you run the application as an administrator?");
                    return false;
                }
                catch (PathTooLongException e)
                {
                    const string message = "Path or filename is longer than the system-defined maximum length.\n" +
                                                              "Log files will not be deleted.\n" +
                                                              "Skipping sending log files.";
                    await ShowErrorDialog(e, message);
                    return false;
                }
                catch (NotSupportedException e)
                {
                    const string message = "Received unsupported file path.\n" +
                                                              "Log files will not be deleted.\n" +
                                                              "Skipping sending log files.";
                    await ShowErrorDialog(e, message);
                    return false;
                }
                catch (DirectoryNotFoundException e)
                {
                    const string message = "Log file vanished before deleting!\n" +
                                                              "Skipping sending log files.";
                    await ShowErrorDialog(e, message);
                    return false;
                }

                return logFileObtainedSuccessfully;
            }
            finally
            {
                // Every way out closes the log files opened for the upload, so they can be
                // deleted or sent again later.
                foreach (DataUploadModel file in preparedFiles ?? Array.Empty<DataUploadModel>())
                {
                    file?.Stream.Close();
                }
            }
        }


        /// <summary>
        /// Returns true only when the activation file was built and the server's answer contains
        /// "Done". Build errors and the listed upload errors each show a dialog and return false,
        /// and any other exception type goes to Send's general handler.
        /// </summary>
        private async Task<bool> SendActivationDataFiles()
        {
            bool activationDataSentSuccesfully = true;
            MemoryStream activationData = default;
            try
            {
                // The handlers below cover what building the data can raise. For example,
                // byte.Parse of the version constant throws FormatException or OverflowException,
                // and the array copies and stream writes can throw ArgumentException.
                activationData = GetActivationData();
            }
            catch (ArgumentException e)
            {
                await ShowErrorDialog(e, "Can not parse activation data to supported format!\n" +
                                                 "Skipping sending activation data files.");
                return false;
            }
            catch (FormatException e)
            {
                await ShowErrorDialog(e, "Can not parse activation data to supported format!\n" +
                                                 "Skipping sending activation data files.");
                return false;
            }
            catch (OverflowException e)
            {
                await ShowErrorDialog(e, "Provided data has unsupported characters or is too long!\n" +
                                                 "Skipping sending activation data files.");
                return false;
            }
            catch (RankException e)
            {
                await ShowErrorDialog(e, "Activation data has unsupported length!\n" +
                                                 "Skipping sending activation data files.");
                return false;
            }
            catch (ArrayTypeMismatchException e)
            {
                await ShowErrorDialog(e, "Incomming data is diferent type than expected!\n" +
                                                 "Skipping sending activation data files.");
                return false;
            }
            catch (InvalidCastException e)
            {
                await ShowErrorDialog(e, "Can not parse some of data to supported format!\n" +
                                                 "Skipping sending activation data files.");
                return false;
            }
            catch (NotSupportedException e)
            {
                await ShowErrorDialog(e, "Unable to write data!\n" +
                                                 "Skipping sending activation data files.");
                return false;
            }


            // One upload entry named after the device serial number. Its Stream is the
            // MemoryStream that GetActivationData left at position 0, so the uploader reads it
            // from the start.
            var filesToUpload = new DataUploadModel[] {
                                new DataUploadModel() {
                                    Name = "ufile1",
                                    Filename = Diagprog4Device.SerialNumber + "_DeviceLimits.dpl",
                                    ContentType = "application/octet-stream ",
                                    Stream = activationData
                                }
            };

            var additionalInfos = new NameValueCollection
            {
                { "dp4sn", Diagprog4Device.SerialNumber },
                { "UpdateVer", Diagprog4Device.SoftwareVersion.SoftwareVersionAsString },
                { "AppVer", "2.24.01.23" }
            };

            try
            {
                await ChangeProcessingMessage("Uploading activation data file and waiting for response...");
                // As for the log upload, only a response containing "Done" counts as sent.
                byte[] serverResponse = FenvabexServerUploader.UploadActivationFiles(filesToUpload, additionalInfos);
                activationDataSentSuccesfully = Encoding.UTF8.GetString(serverResponse).Contains("Done");
            }
            catch (WebException e)
            {
                await ShowErrorDialog(e, "Server not responded in required time.\n" +
                                                 "Skipping sending logs.\n" +
                                                 "Please try again later.");
                return false;
            }
            catch (NotSupportedException e)
            {
                await ShowErrorDialog(e, "Server rejected activation data.\n" +
                                                 "Skipping sending activation data.\n" +
                                                 "Please try again later.");
                return false;
            }
            catch (ArgumentNullException e)
            {
                await ShowErrorDialog(e, "Not all neccesary informations were provided.\n" +
                                                 "Skipping activation data.\n" +
                                                 "Please try again later.");
                return false;
            }
            catch (UriFormatException e)
            {
                await ShowErrorDialog(e, "Requested server URL was invalid.\n" +
                                                 "Skipping sending activation data.\n" +
                                                 "Please try again later.");
                return false;
            }
            catch (SecurityException e)
            {
                await ShowErrorDialog(e, "Server rejected connection due to lack of required permissions.\n" +
                                                 "Skipping sending activation data.\n" +
                                                 "Please try again later.");
                return false;
            }


            return activationDataSentSuccesfully;
        }


        /// <summary>
        /// Builds a 16-byte header followed by the raw ProgramLimits bytes. Byte 0 holds the
        /// version, bytes 1-3 the user serial number, bytes 4-7 the timestamp, bytes 8-11 the
        /// activation counter and byte 12 the registration counter, while bytes 13-15 stay zero.
        /// Multi-byte values are reversed from BitConverter's little-endian order into
        /// most-significant-first order.
        /// </summary>
        private MemoryStream GetActivationData()
        {
            var limits = Diagprog4Device.ProgramLimits;
            var limitArray = new byte[4];
            var bytes = new byte[16];
            bytes[0] = byte.Parse(AppConsts.SupportDataFileVersion);

            // Example: a UserSerialNumber of 0x123456 gives GetBytes 56 34 12 first, so limitArray
            // becomes 56 34 12 00. Reversing gives 00 12 34 56, and copying from index 1 writes 12
            // 34 56 to bytes 1-3. The fourth byte is still zero from creation, which is why the
            // copy starts at index 1.
            Array.Copy(BitConverter.GetBytes(Diagprog4Device.UserSerialNumber), limitArray, 3);
            Array.Reverse(limitArray);
            Array.Copy(limitArray, 1, bytes, 1, 3);

            // All four positions of limitArray are overwritten here, so nothing of the serial
            // number survives the reverse. Bytes 4-7 get the timestamp with its most significant
            // byte first.
            Array.Copy(BitConverter.GetBytes(Diagprog4Device.DeviceTimestamp), limitArray, 4);
            Array.Reverse(limitArray);
            Array.Copy(limitArray, 0, bytes, 4, 4);

            // limitArray is replaced by the full GetBytes result. After the reverse its first four
            // bytes go to 8-11, which for a 32-bit counter is the whole value with its most
            // significant byte first.
            limitArray = BitConverter.GetBytes(Diagprog4Device.ActivationCounter);
            Array.Reverse(limitArray);
            Array.Copy(limitArray, 0, bytes, 8, 4);

            // Only the first of the short's two bytes is copied, which on a little-endian machine
            // is the low byte. For example, a counter of 300 (0x012C) stores 0x2C.
            Array.Copy(BitConverter.GetBytes((short)Diagprog4Device.RegistrationDataCounter), 0, bytes, 12, 1);

            // The header is written before the limits. Position is then reset to 0 because writing
            // leaves it at the end, where a reader would find no data.
            var limitStream = new MemoryStream();
            limitStream.Write(bytes, 0, bytes.Length);
            limitStream.Write(limits, 0, limits.Length);
            limitStream.Position = 0;

            return limitStream;
        }

        private async Task CreateNewestLogFile()
        {
            // Below the minimum free space the sequence stops with an error instead of asking the
            // device to write more logs. The check applies only while the device reports
            // initialized.
            if (Diagprog4Device.IsInitialized && Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)
            {
                throw new InsufficientDiskSpaceException();
            }

            try
            {
                // Sends the STORE_LOG command with a zeroed 16-byte data block. Any failure is
                // shown and logged but swallowed, so Send goes on to wait for the drive and upload
                // the older logs. InsufficientDiskSpaceException is thrown before this try, so it
                // still reaches Send.
                await PlatformDiagprog4Device.ReadHidReport(new HidCommandModel()
                {
                    Command = (byte)DiagProdCommand.STORE_LOG,
                    Parameter = (ushort)DiagProdCommandParameter.STORE_LOG,
                    DataCounter = 16,
                    Data = new byte[16]
                }, false);
            }
            catch (Exception e)
            {
                await ShowErrorDialog(e, "Error occurred when device was preparing new log files!\n" +
                                                 "Only existing logs will be send.");
            }
        }


        /// <summary>
        /// Awaiting the dispatcher operation means the label has changed before the next step
        /// starts. Each message replaces the previous one.
        /// </summary>
        private async Task ChangeProcessingMessage(string newProcessingMesage)
        {
            await Application.Current.Dispatcher.BeginInvoke(() =>
            {
                CurrentOperationLabelText = newProcessingMesage;
            });
        }

        /// <summary>
        /// Only full success uses the confirm dialog. Each partial or total failure goes through
        /// ShowErrorDialog, which also makes a log-service call with a null exception.
        /// </summary>
        private async Task InformUserAboutProccessOnFinish(bool logFilesSent, bool activationDataFilesSent)
        {
            if (logFilesSent && activationDataFilesSent)
            {
                await wrappedDialogService.ShowConfirmDialog("Log files and activation data files successfully sent!");
            }
            else if (logFilesSent && !activationDataFilesSent)
            {
                await ShowErrorDialog(null, "ONLY log files successfully sent!");
            }
            else if (!logFilesSent && activationDataFilesSent)
            {
                await ShowErrorDialog(null, "ONLY activation data files successfully sent!");
            }
            else
            {
                await ShowErrorDialog(null, "Neither log files or activation data files were sent!");
            }
        }

        /// <summary>
        /// Each error dialog first passes the exception, possibly null, and additionalInfos to the
        /// log service, then awaits the dialog. No caller here passes additionalInfos, so it is
        /// always empty.
        /// </summary>
        private async Task ShowErrorDialog(Exception exception, string errorMessage, string additionalInfos = "")
        {
            logService.StoreExceptionDetails(exception, additionalInfos, string.Empty);
            await wrappedDialogService.ShowErrorDialog(errorMessage);
        }
    }
}
