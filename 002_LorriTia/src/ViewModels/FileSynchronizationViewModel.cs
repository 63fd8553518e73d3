/*
 * Runs a device file synchronization as a fixed sequence of steps, started when this view is
 * navigated to. The sequence is: check device initialization and software version, back up files,
 * load flash file, alias and activation mask details plus a delete list from the server, delete
 * the listed local files, upload local .bsi/.fla files the server lacks, then download flash files
 * for the device's active programs. Steps pass data to later steps through SharedResources and the
 * static Diagprog4Device, so their order matters. Each step has its own try block. Most failures
 * show an error dialog, which restores the backup by default, then close the view; upload failures
 * only show a dialog and the run goes on. Cancelling only raises
 * SharedResources.CancelOperationRequested, which the per-file loops poll. Every change to bound
 * properties or to the region goes through the WPF dispatcher and is awaited, so the label shows
 * the current step.
 */
using Common;
using Common.Enums;
using Common.Exceptions;
using Common.Models;
using Common.Services;
using LorriTia.Services;
using LorriTia.Services.FileSynchronization;
using LorriTia.Wrappers;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace LorriTia.ViewModels
{
    /// <summary>
    /// Prism view model for the synchronization screen. BindableBase raises change notifications
    /// for the label, the button text and the CRC option, and INavigationAware supplies the
    /// navigation callback that starts the run.
    /// </summary>
    public class FileSynchronizationViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Used to send the user to the device initialization and update views, and to remove this
        /// view from the content region when the run ends.
        /// </summary>
        private readonly IRegionManager regionManager;
        /// <summary>
        /// Supplies the version check, backup and restore, and the server-data loaders whose
        /// results are stored in SharedResources for the later steps.
        /// </summary>
        private readonly IFileSynchronizationService fileSynchronizationService;
        /// <summary>
        /// Source of the named HttpClient used by the per-file download loop.
        /// </summary>
        private readonly IHttpClientFactory httpClientFactory;
        private readonly DialogServiceWrapper wrappedDialogService;
        /// <summary>
        /// Receives exception details through StoreExceptionDetails every time ShowErrorDialog
        /// runs, including calls that pass a null exception.
        /// </summary>
        private readonly LogglyLogStorageService logService;
        private readonly ProductionUrlsResolvingService urlResolver;
        /// <summary>
        /// Runs the disk check on the device drive, only when a local flash file can neither be
        /// read nor deleted and the user agrees.
        /// </summary>
        private readonly CheckDiskService checkDiskService;

        public string Title => "File synchronization";

        /// <summary>
        /// Bound to the cancel button. It only requests cancellation; the run stops at the next
        /// point that polls the flag.
        /// </summary>
        public DelegateCommand CancelFileSynchronizationCommand { get; private set; }

        public FileSynchronizationViewModel(IRegionManager regionManager, IFileSynchronizationService fileSynchronizationService, 
            IHttpClientFactory httpClientFactory, DialogServiceWrapper wrappedDialogService, LogglyLogStorageService logService, 
            CheckDiskService checkDiskService, ProductionUrlsResolvingService urlResolver)
        {
            this.regionManager = regionManager;
            this.fileSynchronizationService = fileSynchronizationService;
            this.wrappedDialogService = wrappedDialogService;
            this.logService = logService;
            this.urlResolver = urlResolver;
            this.httpClientFactory = httpClientFactory;
            this.checkDiskService = checkDiskService;

            // DelegateCommand takes an Action, so the async lambda runs fire-and-forget. The flag
            // is raised only after the button text has been updated on the UI thread.
            CancelFileSynchronizationCommand = new DelegateCommand(async () => await HandleCancelFileSynchronization());
        }

        private string currentOperationLabelText = string.Empty;
        /// <summary>
        /// Text of the progress label. It is written only through ChangeProcessingMessage, so every
        /// set happens on the UI thread.
        /// </summary>
        public string CurrentOperationLabelText
        {
            get => currentOperationLabelText; 
            set => SetProperty(ref currentOperationLabelText, value);
        }

        private string cancelFileSynchronizationButtonText = "Cancel";
        /// <summary>
        /// Starts as "Cancel" and changes to "Cancelling..." once cancellation has been requested.
        /// </summary>
        public string CancelFileSynchronizationButtonText
        {
            get => cancelFileSynchronizationButtonText;
            set => SetProperty(ref cancelFileSynchronizationButtonText, value);
        }

        private bool performDeepCRCValidation = true;
        /// <summary>
        /// When true, an existing local flash file is compared by CRC32 with the server's value and
        /// downloaded again on a mismatch. When false, any existing local file is kept. The value
        /// is read once per file while the download list is built, so changing it mid-run affects
        /// only the files not yet checked.
        /// </summary>
        public bool PerformDeepCRCValidation
        {
            get => performDeepCRCValidation;
            set => SetProperty(ref performDeepCRCValidation, value);
        }

        /// <summary>
        /// Starts a synchronization each time this view is navigated to. Synchronize runs as a
        /// continuation of a short delay rather than inside this callback, so navigation returns at
        /// once. The task is not awaited; Synchronize catches its own step exceptions and reports
        /// them in dialogs.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // To run async method without warning
            Task.Delay(1).ContinueWith(async t => await Synchronize());
        }

        /// <summary>
        /// Returning true lets Prism reuse this instance for a new navigation to the view.
        /// OnNavigatedTo then runs again on it and starts another synchronization.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Nothing is released when leaving, and a run in progress is not stopped here.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Handler behind CancelFileSynchronizationCommand.
        /// </summary>
        private async Task HandleCancelFileSynchronization()
        {
            // Awaiting the dispatcher operation waits until the button text has changed on the UI
            // thread before the flag is raised.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                CancelFileSynchronizationButtonText = "Cancelling...";
            }));
            // Setting this flag is the only effect of cancelling. It is polled per file in
            // DeleteUselessFiles, GetFilesListForActivePrograms and
            // DownloadFilesForActivePrograms. Whichever loop sees it resets it before it throws
            // OperationCancelledByUserException. The other steps run to completion, and the
            // synchronization clears the flag when it ends.
            SharedResources.CancelOperationRequested = true;
        }

        /// <summary>
        /// Runs the steps in order, each behind its own progress message and exception handlers. A
        /// failing step shows ShowErrorDialog, which restores the backup unless told otherwise,
        /// then closes the view and returns. The finally block still resets the cancel flag on
        /// those returns. The closing call at the end is reached after success, after the
        /// unsupported-version branch and after the outer catches. It is not reached after the
        /// early returns or after handing off to the device initializer.
        /// </summary>
        private async Task Synchronize()
        {
            // This try catches whatever the step handlers let through, so step failures end in a
            // dialog instead of leaving the fire-and-forget task with an exception.
            try
            {
                await ChangeProcessingMessage("Checking device initialization status...");

                // An uninitialized device sends the user to the initialization view instead. This
                // view stays in the region, because the return skips the closing call at the end.
                if (!Diagprog4Device.IsInitialized)
                {
                    await RunDeviceInitializer();
                    return;
                }

                if (Diagprog4Device.IsInitialized)
                {
                    await ChangeProcessingMessage("Checking is device version supported...");

                    // Called outside any step handler, so an exception from the version check goes
                    // straight to the outer catch as an unexpected error.
                    var deviceVersionIsSupported = fileSynchronizationService.IsDeviceSoftwareVersionSupported();

                    // With an unsupported version the user may go to the updater. Either way
                    // nothing is synchronized, and the method falls through to the final close of
                    // this view.
                    if (!deviceVersionIsSupported)
                    {
                        var dialogMessage = "Your device is out of date and must be updated before running a file synchronization." +
                                            "\nWould you like to run updater now?";

                        var dialogResult = await wrappedDialogService.ShowConfirmCancelDialog(dialogMessage);

                        if(dialogResult == ButtonResult.OK)
                        {
                            regionManager.RequestNavigate(RegionNames.ContentRegion, "DownloadUpdateView");
                        }
                    }

                    // Every remaining step runs only for a device whose software version is
                    // supported.
                    if (deviceVersionIsSupported)
                    {
                        await ChangeProcessingMessage("Creating backup files...");
                        // Catch order follows the exception hierarchy. PathTooLongException,
                        // FileNotFoundException and DirectoryNotFoundException derive from
                        // IOException, so they must come before the IOException catch or the
                        // compiler rejects them. Any exception type not listed goes to the outer
                        // catch, which reports an unexpected error.
                        try
                        {
                            // Taken before anything on the device changes, because this backup is
                            // what ShowErrorDialog restores when a later step fails.
                            fileSynchronizationService.CreateBackupFiles();
                        }
                        catch (PathTooLongException pathTooLongEx)
                        {
                            await ShowErrorDialog(pathTooLongEx,"Specified path or file name exceed the system-defined maximum length." +
                                "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (InsufficientDiskSpaceException)
                        {
                            await ShowErrorDialog(null,"Insufficient disk space!" +
                                "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (FileNotFoundException fileNotFoundEx)
                        {
                            await ShowErrorDialog(fileNotFoundEx, "Required files vanished when trying to create backup!" +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (DirectoryNotFoundException directoryNotFoundEx)
                        {
                            await ShowErrorDialog(directoryNotFoundEx, "Could not create the correct path to the required directory." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (IOException ioEx)
                        {
                            await ShowErrorDialog(ioEx, "It was not possible to create backup files in the specified directory." +
                                                        "\nMake sure writing to the specified location is allowed.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            await ShowErrorDialog(null, "Not enough permissions to create backup files in selected folder." +
                                                                    "\nDid you run the application as an administrator?");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (ArgumentException argumentEx)
                        {
                            await ShowErrorDialog(argumentEx, "Could not create the correct path to the backup folder." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (NotSupportedException notSupportedEx)
                        {
                            await ShowErrorDialog(notSupportedEx, "Could not create the correct path to the backup folder." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }

                        // Flash file details give the upload step the server's file names, and
                        // give the download step names, local paths, URLs and CRCs.
                        await ChangeProcessingMessage("Preparing detailed flash files list...");
                        try
                        {
                            // Stored in SharedResources, where both
                            // UploadNewBSIAndFlashFilesToTheServer and
                            // GetFilesListForActivePrograms read it.
                            SharedResources.FlashFilesDetails = await fileSynchronizationService.FillFlashFilesDetailsFromServerData();
                        }
                        catch (FileCorruptedException fileCorruptedEx)
                        {
                            await ShowErrorDialog(fileCorruptedEx, "Downloaded file has an invalid data end marker." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (PathTooLongException pathTooLongEx)
                        {
                            await ShowErrorDialog(pathTooLongEx, "Specified path or file name exceed the system-defined maximum length." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (InsufficientDiskSpaceException)
                        {
                            await ShowErrorDialog(null, "Insufficient disk space!" +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (FileNotFoundException fileNotFoundEx)
                        {
                            await ShowErrorDialog(fileNotFoundEx, "Flash file details file vanished when trying to create list of required files!" +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (DirectoryNotFoundException directoryNotFoundEx)
                        {
                            await ShowErrorDialog(directoryNotFoundEx, "Could not create the correct path to the required directory." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (IOException ioEx)
                        {
                            await ShowErrorDialog(ioEx, "It was not possible to read 'filelist.dat' file in the specified directory." +
                                                        "\nMake sure reading from the specified location is allowed.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            await ShowErrorDialog(null, "Not enough permissions to read files in selected folder." +
                                                                    "\nDid you run the application as an administrator?");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (ArgumentException argumentEx)
                        {
                            await ShowErrorDialog(argumentEx, "Could not create the correct path to the required directory." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (NotSupportedException notSupportedEx)
                        {
                            await ShowErrorDialog(notSupportedEx, "Could not create the correct path to the required directory." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (InvalidOperationException invalidOperationEx)
                        {
                            await ShowErrorDialog(invalidOperationEx, "Application tried to download file from not existing location." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (HttpRequestException requestEx)
                        {
                            await ShowErrorDialog(requestEx, "Request failed due to an underlying problem such as network connection, DNS failure, server certificate validation or timeout." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (TaskCanceledException)
                        {
                            // A TaskCanceledException here comes from a timed-out or cancelled
                            // HTTP request. It is separate from the user's cancel flag, which
                            // raises OperationCancelledByUserException instead.
                            await ShowErrorDialog(null, "Connection to the server has been lost. Attempt to reconnect was unsuccessful." +
                                                        "\nPlease try again later.");
                            await CloseFileSynchronizationView();
                            return;
                        }

                        // Alias details let IsFileAliased keep aliased flash files out of the
                        // upload. Only network failures are handled in this step; any other
                        // exception reaches the outer catch.
                        await ChangeProcessingMessage("Preparing aliases list...");
                        try
                        {
                            SharedResources.AliasesDetails = await fileSynchronizationService.FillAliasesDetails();
                        }
                        catch (HttpRequestException requestEx)
                        {
                            await ShowErrorDialog(requestEx, "Request failed due to an underlying problem such as network connection, DNS failure, server certificate validation or timeout." +
                                                                "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (TaskCanceledException)
                        {
                            await ShowErrorDialog(null, "Connection to the server has been lost. Attempt to reconnect was unsuccessful." +
                                                        "\nPlease try again later.");
                            await CloseFileSynchronizationView();
                            return;
                        }

                        await ChangeProcessingMessage("Preparing activation masks...");
                        try
                        {
                            // Loaded here, before FillDeviceActivatedProgramsActivationMasks is
                            // called after the upload step. Nothing else in this class reads
                            // ActivationMasksDetails directly.
                            SharedResources.ActivationMasksDetails = await fileSynchronizationService.FillActivationMasksDetailsFromServerData();
                        }
                        catch (EmptyResponseException emptyRecordEx)
                        {
                            await ShowErrorDialog(emptyRecordEx, "Program did not find the activation mask file at appropriate address." +
                                                                "\nCan not synchronize files." +
                                                                "\nPlease try again later.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (PathTooLongException pathTooLongEx)
                        {
                            await ShowErrorDialog(pathTooLongEx, "Specified path or file name exceed the system-defined maximum length." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (InsufficientDiskSpaceException)
                        {
                            await ShowErrorDialog(null, "Insufficient disk space!" +
                                                        "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (FileNotFoundException fileNotFoundEx)
                        {
                            await ShowErrorDialog(fileNotFoundEx, "Activation mask details file vanished when trying to create list of required files!" +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (DirectoryNotFoundException directoryNotFoundEx)
                        {
                            await ShowErrorDialog(directoryNotFoundEx, "Could not create the correct path to the required directory." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (IOException ioEx)
                        {
                            await ShowErrorDialog(ioEx, "It was not possible to read 'activations.dat' file in the specified directory." +
                                                        "\nMake sure reading from the specified location is allowed.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            await ShowErrorDialog(null, "Not enough permissions to read files in selected folder." +
                                                                    "\nDid you run the application as an administrator?");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (ArgumentException argumentEx)
                        {
                            await ShowErrorDialog(argumentEx, "Could not create the correct path to the required directory." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (NotSupportedException notSupportedEx)
                        {
                            await ShowErrorDialog(notSupportedEx, "Could not create the correct path to the required directory." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (InvalidOperationException invalidOperationEx)
                        {
                            await ShowErrorDialog(invalidOperationEx, "Application tried to download file from not existing location." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (HttpRequestException requestEx)
                        {
                            await ShowErrorDialog(requestEx, "Request failed due to an underlying problem such as network connection, DNS failure, server certificate validation or timeout." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (TaskCanceledException)
                        {
                            await ShowErrorDialog(null, "Connection to the server has been lost. Attempt to reconnect was unsuccessful." +
                                                        "\nPlease try again later.");
                            await CloseFileSynchronizationView();
                            return;
                        }

                        // The next step, DeleteUselessFiles, reads delete.dat from the root of the
                        // device drive.
                        await ChangeProcessingMessage("Getting list of outdated files from the server...");
                        try
                        {
                            await fileSynchronizationService.GetDeleteListFileFromTheServer();
                        }
                        catch (EmptyResponseException emptyRecordEx)
                        {
                            await ShowErrorDialog(emptyRecordEx, "Program did not find the delete list file at appropriate address." +
                                                                "\nCan not synchronize files." +
                                                                "\nPlease try again later.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (PathTooLongException pathTooLongEx)
                        {
                            await ShowErrorDialog(pathTooLongEx, "Specified path or file name exceed the system-defined maximum length." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (InsufficientDiskSpaceException)
                        {
                            await ShowErrorDialog(null, "Insufficient disk space!" +
                                                        "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (FileNotFoundException fileNotFoundEx)
                        {
                            await ShowErrorDialog(fileNotFoundEx, "Delete list details file vanished when trying to create list of required files!" +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (DirectoryNotFoundException directoryNotFoundEx)
                        {
                            await ShowErrorDialog(directoryNotFoundEx, "Could not create the correct path to the required directory." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (IOException ioEx)
                        {
                            await ShowErrorDialog(ioEx, "It was not possible to read 'delete.dat' file in the specified directory." +
                                                        "\nMake sure reading from the specified location is allowed.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            await ShowErrorDialog(null, "Not enough permissions to read files in selected folder." +
                                                                    "\nDid you run the application as an administrator?");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (ArgumentException argumentEx)
                        {
                            await ShowErrorDialog(argumentEx, "Could not create the correct path to the required directory." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (NotSupportedException notSupportedEx)
                        {
                            await ShowErrorDialog(notSupportedEx, "Could not create the correct path to the required directory." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (InvalidOperationException invalidOperationEx)
                        {
                            await ShowErrorDialog(invalidOperationEx, "Application tried to download file from not existing location." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (HttpRequestException requestEx)
                        {
                            await ShowErrorDialog(requestEx, "Request failed due to an underlying problem such as network connection, DNS failure, server certificate validation or timeout." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (TaskCanceledException)
                        {
                            await ShowErrorDialog(null, "Connection to the server has been lost. Attempt to reconnect was unsuccessful." +
                                                        "\nPlease try again later.");
                            await CloseFileSynchronizationView();
                            return;
                        }

                        // Failures stop the run as in the earlier steps. A line of delete.dat
                        // without a ';' raises IndexOutOfRangeException, which none of these
                        // catches takes, so it reaches the outer catch.
                        await ChangeProcessingMessage("Deleting useless files...");
                        try
                        {
                            await DeleteUselessFiles();
                        }
                        catch (PathTooLongException pathTooLongEx)
                        {
                            await ShowErrorDialog(pathTooLongEx, "Specified path or file name exceed the system-defined maximum length." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (FileNotFoundException fileNotFoundEx)
                        {
                            await ShowErrorDialog(fileNotFoundEx, "An attempt was made to delete a file that does not exist." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (DirectoryNotFoundException directoryNotFoundEx)
                        {
                            await ShowErrorDialog(directoryNotFoundEx, "An attempt was made to access a directory that does not exist." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (IOException ioEx)
                        {
                            await ShowErrorDialog(ioEx, "It was not possible to read files in the specified directory." +
                                                        "\nMake sure reading from the specified location is allowed.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            await ShowErrorDialog(null, "Not enough permissions to read files in selected folder." +
                                                                    "\nDid you run the application as an administrator?");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (ArgumentException argumentEx)
                        {
                            await ShowErrorDialog(argumentEx, "Invalid file name for which deletion was requested." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (NotSupportedException notSupportedEx)
                        {
                            await ShowErrorDialog(notSupportedEx, "Requested directory format was invalid." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }

                        // Unlike the other steps, every handler here only shows a dialog and lets
                        // the run go on to the download step. A failed upload therefore does not
                        // block downloading.
                        await ChangeProcessingMessage("Uploading flash and BST files to the server...");
                        try
                        {
                            await UploadNewBSIAndFlashFilesToTheServer();
                        }
                        catch (WebException webEx)
                        {
                            await ShowErrorDialog(webEx, "Failed to upload DiagProg4 flash files and BST data to the server." +
                                                        "\nSynchronization of these files will be skipped for now.");
                        }
                        catch (ArgumentException argumentEx)
                        {
                            await ShowErrorDialog(argumentEx, "Tried to upload DiagProg4 flash files and BST data to the invalid address." +
                                                        "\nSynchronization of these files will be skipped for now.");
                        }
                        catch (PathTooLongException pathTooLongEx)
                        {
                            await ShowErrorDialog(pathTooLongEx, "Specified path or file name exceed the system-defined maximum length." +
                                                        "\nSynchronization of DiagProg4 flash files and BST data will be skipped for now.");
                        }
                        catch (FileNotFoundException fileNotFoundEx)
                        {
                            await ShowErrorDialog(fileNotFoundEx, "An attempt was made to upload a file that does not exist." +
                                                        "\nSynchronization of DiagProg4 flash files and BST data will be skipped for now.");
                        }
                        catch (DirectoryNotFoundException directoryNotFoundEx)
                        {
                            await ShowErrorDialog(directoryNotFoundEx, "An attempt was made to access a directory that does not exist." +
                                                        "\nSynchronization of DiagProg4 flash files and BST data will be skipped for now.");
                        }
                        catch (IOException ioEx)
                        {
                            await ShowErrorDialog(ioEx, "It was not possible to read files in the specified directory." +
                                                        "\nMake sure reading from the specified location is allowed.");
                        }
                        catch (UnauthorizedAccessException)
                        {
                            await ShowErrorDialog(null, "Not enough permissions to read files in selected folder." +
                                                                    "\nDid you run the application as an administrator?");
                        }
                        catch (NotSupportedException notSupportedEx)
                        {
                            await ShowErrorDialog(notSupportedEx, "Requested directory format was invalid." +
                                                        "\nSynchronization of DiagProg4 flash files and BST data will be skipped for now.");
                        }

                        // This call sits outside any step's try block, so its exceptions go
                        // straight to the outer catch. Its result is the mask list that
                        // GetFilesListForActivePrograms matches server file names against.
                        Diagprog4Device.ActivationMasksForActivePrograms = fileSynchronizationService.FillDeviceActivatedProgramsActivationMasks();

                        await ChangeProcessingMessage("Downloading files for active programs...");
                        try
                        {
                            // This step also builds the list of files to fetch. The cancel checks
                            // and device checks in both GetFilesListForActivePrograms and the
                            // download loop therefore surface here.
                            await DownloadFilesForActivePrograms();
                        }
                        catch (DeviceNotFoundException)
                        {
                            // A lost device closes the view with no dialog and no backup restore.
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (InsufficientDiskSpaceException)
                        {
                            await ShowErrorDialog(null, "Insufficient disk space!" +
                                                        "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (ArgumentException argumentEx)
                        {
                            await ShowErrorDialog(argumentEx, "Invalid server address. Can not download files for active programs." +
                                                                "\nCan not synchronize files." +
                                                                "\nPlease try again later.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (PathTooLongException pathTooLongEx)
                        {
                            await ShowErrorDialog(pathTooLongEx, "Specified path or file name exceed the system-defined maximum length." +
                                                                "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (DirectoryNotFoundException directoryNotFoundEx)
                        {
                            await ShowErrorDialog(directoryNotFoundEx, "An attempt was made to access a directory that does not exist." +
                                                                "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (IOException ioEx)
                        {
                            await ShowErrorDialog(ioEx, "It was not possible to save flash files in the specified directory." +
                                                        "\nMake sure writing into the specified location is allowed.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            await ShowErrorDialog(null, "Not enough permissions to save files in selected folder." +
                                                                    "\nDid you run the application as an administrator?");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (NotSupportedException notSupportedEx)
                        {
                            await ShowErrorDialog(notSupportedEx, "Requested directory format was invalid." +
                                                        "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (InvalidOperationException invalidOperationEx)
                        {
                            await ShowErrorDialog(invalidOperationEx, "Application tried to download file from not existing location." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (HttpRequestException requestEx)
                        {
                            await ShowErrorDialog(requestEx, "Request failed due to an underlying problem such as network connection, DNS failure, server certificate validation or timeout." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }
                        catch (TaskCanceledException taskCanceledEx)
                        {
                            await ShowErrorDialog(taskCanceledEx, "Connection to the server has been lost. Attempt to reconnect was unsuccessful." +
                                                                    "\nCan not synchronize files.");
                            await CloseFileSynchronizationView();
                            return;
                        }

                        // Reached only when no step returned early; errors handled in the upload
                        // step still end here.
                        await wrappedDialogService.ShowConfirmDialog("Synchronization completed!");
                    }
                }
            }
            catch (OperationCancelledByUserException)
            {
                // Cancellation shows a plain confirmation and, unlike the error paths, does not
                // restore the backup.
                await wrappedDialogService.ShowConfirmDialog("Operation cancelled by user!");
            }
            catch (Exception ex)
            {
                // Catch-all for anything the step handlers do not take, including exceptions from
                // unguarded calls. It logs the exception, shows the message and restores the
                // backup.
                await ShowErrorDialog(ex, "Unexpected error occurred!" +
                    "\nOur team has been informed about the problem and will take a look at it.");
            }
            finally
            {
                // Runs on every exit, including the early returns, so a cancel request no loop
                // consumed does not carry over into the next run.
                SharedResources.CancelOperationRequested = false;
            }

            // Not reached after the early returns inside the steps, which close the view
            // themselves.
            await CloseFileSynchronizationView();
        }

        /// <summary>
        /// Removes this view from the content region on the UI thread. The view is matched by its
        /// ToString text, which is the full type name when the view does not override ToString.
        /// </summary>
        private async Task CloseFileSynchronizationView()
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // SingleOrDefault yields null when the view is already gone, so closing twice does
                // nothing. More than one matching view would make it throw.
                object fileSynchronizationView = regionManager.Regions[RegionNames.ContentRegion].Views.Where(t => t.ToString().Contains("FileSynchronizationView")).SingleOrDefault();
                if (fileSynchronizationView != null)
                {
                    regionManager.Regions[RegionNames.ContentRegion].Remove(fileSynchronizationView);
                }
            }));
        }

        /// <summary>
        /// Navigates to the initialization view, passing
        /// ViewsAvailableForNavigation.FileSynchronization under the key
        /// ViewToNavigateAfterInitialization in the navigation parameters.
        /// </summary>
        private async Task RunDeviceInitializer()
        {
            NavigationParameters navigationParams = new NavigationParameters()
                {{"ViewToNavigateAfterInitialization", ViewsAvailableForNavigation.FileSynchronization}};

            // RequestNavigate changes the region, so it is invoked on the UI thread.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.regionManager.RequestNavigate(RegionNames.ContentRegion, "DeviceInitializationView", navigationParams);
            }));
        }

        /// <summary>
        /// Deletes the local files named in delete.dat at the drive root. Each line holds a
        /// wildcard pattern and a directory relative to the drive, separated by ';'. For example,
        /// "*.old;SW_Files" deletes every file matching *.old directly inside
        /// &lt;drive&gt;\SW_Files. The size of each deleted file is added back to
        /// Diagprog4Device.FreeDiskSpace, and the cancel flag is checked before each file.
        /// </summary>
        private async Task DeleteUselessFiles()
        {
            var deleteListFilePath = "\\delete.dat";
            // With a null drive letter every path starts with a backslash, which Windows resolves
            // against the root of the current drive.
            var localPath = Diagprog4Device.DriveLetter ?? "";
            // Throws FileNotFoundException when delete.dat is absent; the step's handler in
            // Synchronize reports it.
            string[] lines = File.ReadAllLines(localPath + deleteListFilePath);
            foreach (var line in lines)
            {
                // Only the first two fields are used and any further fields are ignored. A line
                // with no ';', including an empty line, throws when words[1] is read.
                string[] words = line.Split(';');
                string currentLineWildcardFilename = words[0].Trim();
                string currentLineDirectPath = words[1].Trim();

                var currentLineCompleteLocalPath = localPath + "\\" + currentLineDirectPath;
                // Skips entries whose directory resolves outside the drive root. For example,
                // "..\Windows" becomes a full path that does not start with the root, so no file
                // there is touched.
                if (!IsPathInsideFolder(currentLineCompleteLocalPath, localPath + "\\"))
                {
                    continue;
                }
                // Searches only the directory itself, not its subdirectories. A missing directory
                // throws DirectoryNotFoundException.
                var filteredFiles = Directory.GetFiles(currentLineCompleteLocalPath, currentLineWildcardFilename);
                foreach (var file in filteredFiles)
                {
                    // Check flag for cancel operation
                    if (SharedResources.CancelOperationRequested)
                    {
                        SharedResources.CancelOperationRequested = false;
                        throw new OperationCancelledByUserException();
                    }
                    // Each matched file is also checked against the entry's own directory, so a
                    // result that resolves outside it is skipped.
                    if (!IsPathInsideFolder(file, currentLineCompleteLocalPath))
                    {
                        continue;
                    }
                    // Array.IndexOf finds the file by value. Paths from one GetFiles call are
                    // distinct, so this gives the file's 1-based position, e.g. "File 3 of 10".
                    await ChangeProcessingMessage($"Current directory: {currentLineCompleteLocalPath}" +
                        $"\nDeleting file {file}" +
                        $"\nFile {(Array.IndexOf(filteredFiles, file) + 1)} of {filteredFiles.Length}");

                    // The size is read before the delete, because a FileInfo cannot report the
                    // length of a file that no longer exists.
                    var deletedFileSize = new FileInfo(file).Length;
                    File.Delete(file);
                    Diagprog4Device.FreeDiskSpace += deletedFileSize;
                }
            }
        }

        /// <summary>
        /// Tests whether path lies inside folder after both are made absolute, so ".." segments are
        /// resolved before comparing. A separator is appended to the folder so a sibling with a
        /// longer name does not pass: folder "E:\SW" becomes "E:\SW\", and "E:\SW_Old\a.fla" no
        /// longer starts with it. The comparison ignores case, matching how Windows treats paths.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            var fullPath = Path.GetFullPath(path);
            var fullFolder = Path.GetFullPath(folder);
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects the .bsi and .fla files directly in &lt;drive&gt;\SW_Files that are not aliased
        /// and whose names are not in the server's flash file list. It drops files too small to
        /// classify and files already in compressed form, then passes the rest to
        /// FenvabexServerUploader in one call.
        /// </summary>
        private async Task UploadNewBSIAndFlashFilesToTheServer()
        {
            // A null DriveLetter concatenates as an empty string, giving a path rooted at the
            // current drive.
            var localFlashFilesPath = Diagprog4Device.DriveLetter + "\\SW_Files\\";

            // Lists only this directory. A missing SW_Files throws DirectoryNotFoundException,
            // which the upload step reports before the run continues.
            var localFilesInDirectory = Directory.GetFiles(localFlashFilesPath);
            var serverFiles = SharedResources.FlashFilesDetails;
            var filesPathToUpload = new List<string>();
            foreach (var localFilePath in localFilesInDirectory)
            {
                var localFileName = Path.GetFileName(localFilePath);
                // Checked first, so an aliased file is skipped whatever its extension.
                if (IsFileAliased(localFileName))
                {
                    continue;
                }

                // The extension test ignores case, since ".BSI".ToLowerInvariant() is ".bsi";
                // "A.BSI", "a.bsi" and "a.Fla" all qualify.
                if (Path.GetExtension(localFilePath).ToLowerInvariant() == ".BSI".ToLowerInvariant() ||
                    Path.GetExtension(localFilePath).ToLowerInvariant() == ".FLA".ToLowerInvariant())
                {
                    bool fileIsAlreadyOnServer = false;
                    // Files whose name appears in the server list, compared exactly and
                    // case-sensitively, are left alone. Only the others are read and considered
                    // for upload.
                    if (!serverFiles.Any(file => file.Filename == localFileName))
                    {
                        await ChangeProcessingMessage($"Processing file {Array.IndexOf(localFilesInDirectory, localFilePath) + 1} " +
                            $"of {localFilesInDirectory.Length}" +
                            $"\nPreparing file {localFileName} to upload...");

                        // The whole file is read into memory for the format test.
                        var localFileContent = File.ReadAllBytes(localFilePath);
                        bool fileIsAlreadyCompressed;

                        try
                        {
                            // A file too small for the format test raises FileTooSmallException
                            // and is skipped without a message.
                            fileIsAlreadyCompressed = FenvabexServerUploader.IsFileCompressedFenvabexFile(localFileContent);
                        }
                        catch (FileTooSmallException)
                        {
                            continue;
                        }

                        if (fileIsAlreadyCompressed && fileIsAlreadyOnServer)
                        {
                            // Calculate free space
                            var filesize = new FileInfo(localFileName).Length;
                            File.Delete(localFileName);
                            Diagprog4Device.FreeDiskSpace -= filesize;
                        }
                        else if (!fileIsAlreadyOnServer && !fileIsAlreadyCompressed)
                        {
                            // Only files that are uncompressed and absent from the server are
                            // queued.
                            filesPathToUpload.Add(localFilePath);
                        }
                    }
                }
            }

            // The upload call is made even when nothing was queued, in which case it receives an
            // empty list.
            await ChangeProcessingMessage("Files prepared. Waiting for confirmation from the server...");
            var managerVersion = "2.24.01.23";
            // Exceptions from the upload propagate to the upload step's handlers in Synchronize.
            await FenvabexServerUploader.UploadBSIAndFlashFiles(filesPathToUpload, managerVersion);
        }

        /// <summary>
        /// Treats a file as aliased when the text before its first '.' equals an alias entry's
        /// Filename exactly, case included. For example, "ABC.v2.fla" is compared as "ABC", and a
        /// name starting with '.' gives an empty string.
        /// </summary>
        private static bool IsFileAliased(string fileName)
        {
            var fileNameOnly = fileName.Split('.').First();
            var aliasedFileNames = SharedResources.AliasesDetails;
            if (aliasedFileNames.Any(t => t.Filename == fileNameOnly))
            {
                // Flash file is aliased
                return true;
            }
            return false;
        }

        /// <summary>
        /// Downloads each file returned by GetFilesListForActivePrograms to its LocalPath, with one
        /// retry. Before each file it stops on a cancel request, a lost device, or free space below
        /// AppConsts.MinimumFreeDiskSpaceInBytes. A file that fails twice is recorded and skipped.
        /// The names of all skipped files are shown in one dialog after the loop, and that dialog
        /// does not restore the backup.
        /// </summary>
        private async Task DownloadFilesForActivePrograms()
        {
            List<FlashFileDetailsModel> filesToDownload = await GetFilesListForActivePrograms();

            string notDownloadedFiles = string.Empty;
            int notDownloadedFilesCounter = 0;
            // Free space is recomputed from the drive once before the loop, then tracked by
            // subtracting the size of each written file.
            Diagprog4Device.RecalculateFreeDiskSpace();

            // One named client from the factory serves every download in the loop.
            HttpClient httpClient = httpClientFactory.CreateClient(AppConsts.HttpClientName);

            foreach (var fileToDownload in filesToDownload)
            {
                // Check flag for cancel operation
                if (SharedResources.CancelOperationRequested)
                {
                    SharedResources.CancelOperationRequested = false;
                    throw new OperationCancelledByUserException();
                }

                if (!Diagprog4Device.IsInitialized)
                {
                    throw new DeviceNotFoundException();
                }

                // The check runs before each file and does not depend on that file's size.
                if (Diagprog4Device.FreeDiskSpace < AppConsts.MinimumFreeDiskSpaceInBytes)    // 160kB space needed for file synchronization
                {
                    throw new InsufficientDiskSpaceException();
                }

                // The 1-based position is found with IndexOf on each iteration, e.g. "File 2 of
                // 5".
                await ChangeProcessingMessage($"Downloading file {fileToDownload.Filename}" +
                    $"\nFile {filesToDownload.IndexOf(fileToDownload) + 1} of {filesToDownload.Count}");

                var localPath = fileToDownload.LocalPath;

                // Creates any missing folders on the target path; a folder that already exists is
                // not an error.
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                // Starts empty, so a download that returns no bytes leads to no write.
                byte[] data = Array.Empty<byte>();
                try
                {
                    // Any failure, including a timeout or a malformed URL, triggers one retry
                    // after AppConsts.ReconnectionTimeInSeconds.
                    data = await httpClient.GetByteArrayAsync(new Uri(fileToDownload.ServerUrl));
                }
                catch (Exception)
                {
                    // Try to download data one more time
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(AppConsts.ReconnectionTimeInSeconds)); // wait one second
                        data = await httpClient.GetByteArrayAsync(new Uri(fileToDownload.ServerUrl));
                    }
                    catch (Exception)
                    {
                        // Second attempt to download file failed too.
                        // Don't stop the program, but skip this file and continue with the other files
                        notDownloadedFiles += $"{fileToDownload.Filename}, ";
                        // Each name is appended with a trailing ", ". For example, two failures
                        // give "a.fla, b.fla, " and a counter of 2.
                        ++notDownloadedFilesCounter;
                        continue;
                    }
                }

                // An empty response is not written, leaves any existing local file unchanged and
                // is not counted as a failure.
                if (data.Length != 0)
                {
                    try
                    {
                        File.WriteAllBytes(localPath, data);
                        // Subtracts the size of the file as written to disk, not a size reported
                        // by the server.
                        Diagprog4Device.FreeDiskSpace -= new FileInfo(localPath).Length;
                    }
                    catch (IOException)
                    {
                        var dialogMessage = $"Error occured while saving '{fileToDownload.Filename}'. " +
                            $"File is used by other process.\nWould you like to continue without saving it?";

                        // An IOException while writing, such as the file being held by another
                        // process, lets the user skip this file with OK. Any other answer ends the
                        // run as a user cancellation. Other write exceptions are not caught here
                        // and propagate to the download step's handlers.
                        var dialogResult = await wrappedDialogService.ShowConfirmCancelDialog(dialogMessage);

                        if (dialogResult != ButtonResult.OK)
                        {
                            throw new OperationCancelledByUserException();
                        }
                    }
                }
            }
            // Skipped files are reported once, after the loop. Passing false means ShowErrorDialog
            // does not restore the backup for this report.
            if (!string.IsNullOrEmpty(notDownloadedFiles))
            {
                // Some files could not be downloaded from the server
                // inform user about it when all files will be downloaded
                await ShowErrorDialog(null, $"For some reasons {notDownloadedFilesCounter} files could not be downloaded: {notDownloadedFiles}", false);
            }
        }

        /// <summary>
        /// Returns list of Flash files for activated programs.
        /// </summary>
        private async Task<List<FlashFileDetailsModel>> GetFilesListForActivePrograms()
        {
            // Filters the server's flash file list down to files whose name fits at least one
            // active program's mask and that FlashFileShouldBeDownloadedToSDCard reports as
            // missing or stale. With no active masks the result is empty. The server list's order
            // is kept, and it becomes the download order.
            List<FlashFileDetailsModel> filesToDownload = new List<FlashFileDetailsModel>();

            List<FlashFileDetailsModel> flashFilesList = SharedResources.FlashFilesDetails;
            List<ActivationMaskModel> activationMasks = Diagprog4Device.ActivationMasksForActivePrograms;

            foreach (var flashFile in flashFilesList)
            {
                // The message is set before the checks, so the label names the file being
                // validated even when the loop stops at it.
                await ChangeProcessingMessage($"Validating file {flashFile.Filename}." +
                    $"\nFile {flashFilesList.IndexOf(flashFile) + 1} of {flashFilesList.Count}");

                // A lost device aborts with DeviceNotFoundException, which Synchronize handles by
                // closing the view without a dialog.
                if (!Diagprog4Device.IsInitialized)
                {
                    throw new DeviceNotFoundException();
                }

                // Check cancel operation flag on every outer loop step
                if (SharedResources.CancelOperationRequested)
                {
                    SharedResources.CancelOperationRequested = false;
                    throw new OperationCancelledByUserException();
                }

                // The file is a download candidate only when a mask of an active program fits
                // its name.
                bool isFileOfActiveProgram = false;

                // Stops at the first matching mask, since one match is enough.
                foreach (var activationMask in activationMasks)
                {
                    if (IsFlashFileFittingMask(flashFile.Filename, activationMask.Mask))
                    {
                        isFileOfActiveProgram = true;
                        break;
                    }
                }

                if (isFileOfActiveProgram)
                {
                    // This check may open dialogs and a disk check when a local file can be
                    // neither read nor deleted.
                    if (await FlashFileShouldBeDownloadedToSDCard(flashFile))
                    {
                        filesToDownload.Add(flashFile);
                        continue;
                    }
                }

            }
            return filesToDownload;
        }

        /// <summary>
        /// Turns a wildcard mask into a regex: '.' becomes "[.]", '*' becomes ".*" and '?' becomes
        /// ".". For example, mask "AB?1*.fla" gives "AB.1.*[.]fla", which "ABX1_v3.fla" matches.
        /// The dot escape runs first so the dots produced for '*' and '?' are not escaped again.
        /// Other regex characters such as '+' or '(' pass through as regex syntax. IsMatch is
        /// unanchored and case-sensitive, so "XXABX1.fla" matches as well.
        /// </summary>
        private bool IsFlashFileFittingMask(string flashFileName, string activationMask)
        {
            Regex regex = new Regex(activationMask.Replace(".", "[.]").Replace("*", ".*").Replace("?", "."));
            return regex.IsMatch(flashFileName);
        }

        /// <summary>
        /// Returns true when the local copy is missing. With deep validation on, it also returns
        /// true when the local CRC32 differs from the server's Crc, or when the local file cannot
        /// be read. Otherwise it returns false, so with validation off any existing copy is kept.
        /// </summary>
        private async Task<bool> FlashFileShouldBeDownloadedToSDCard(FlashFileDetailsModel flashFileDetails)
        {
            if (!System.IO.File.Exists(flashFileDetails.LocalPath))
            {
                return true;
            }

            if (PerformDeepCRCValidation)
            {
                try
                {
                    // An UnauthorizedAccessException here is not caught and propagates to the
                    // download step's handler in Synchronize.
                    byte[] localFile = File.ReadAllBytes(flashFileDetails.LocalPath);

                    Crc32ChecksumCalculationService crc32Service = new Crc32ChecksumCalculationService();
                    byte[] localFileHash = crc32Service.ComputeHash(localFile);
                    // Reverses the hash bytes before conversion. Bytes 12 34 56 78 become 78 56 34
                    // 12, which BitConverter reads as 0x12345678 on a little-endian machine, and
                    // that value is compared with Crc.
                    Array.Reverse(localFileHash);

                    uint localFileCrc = BitConverter.ToUInt32(localFileHash, 0);

                    return !(flashFileDetails.Crc == localFileCrc);
                }
                catch (IOException)
                {
                    // Problem with the local file. Probably file is corrupted
                    try
                    {
                        // A local file that cannot be read is deleted, so the download writes a
                        // fresh copy.
                        File.Delete(flashFileDetails.LocalPath);
                    }
                    catch (Exception)
                    {
                        // If deletion also fails, the user is offered a disk check on the device
                        // drive; the file stays in the download list either way.
                        var dialogMessage = $"File {flashFileDetails.Filename} is corrupted and need to be downloaded again but DiagProg Manager was unable to perform this operation." +
                            $"\nRunning Microsoft Checkdisk task may repair this problem.\nWould you like to run Checkdisk tool now?";

                        var dialogResult = await wrappedDialogService.ShowConfirmCancelDialog(dialogMessage);

                        if (dialogResult == ButtonResult.OK)
                        {
                            dialogMessage = "Checkdisk utility may need user intervention. Please follow and pay attention to Checkdisk console messages.";
                            await wrappedDialogService.ShowConfirmDialog(dialogMessage);

                            await checkDiskService.Run(Diagprog4Device.DriveLetter);
                        }
                    }
                    // Returns true in both cases, so a download is attempted. If the file could
                    // not be deleted, writing it can still raise the IOException prompt in the
                    // download loop.
                    return true;
                }
            }
            // Reached only when the file exists and deep validation is off.
            return false;
        }

        /// <summary>
        /// Sets the progress label on the UI thread and waits until the set has run.
        /// </summary>
        private async Task ChangeProcessingMessage(string newProcessingMesage)
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                CurrentOperationLabelText = newProcessingMesage;
            }));
        }

        /// <summary>
        /// Logs the exception with additionalInfos, shows errorMessage, then by default restores
        /// the backup made in Synchronize's first step. A restore failure is logged and reported in
        /// a second dialog but not rethrown, so the caller carries on with its next statement.
        /// </summary>
        private async Task ShowErrorDialog(Exception exception, 
            string errorMessage, 
            bool restoreBackupFiles = true,
            string additionalInfos = "")
        {
            var managerVersion = "2.24.01.23";
            // Store exception details
            logService.StoreExceptionDetails(exception, managerVersion, additionalInfos);
            await wrappedDialogService.ShowErrorDialog(errorMessage);

            // Restore user Files from backup
            if (restoreBackupFiles)
            {
                try
                {
                    fileSynchronizationService.RestoreFilesFromBackup();
                }
                catch (Exception ex)
                {
                    // The original exception was logged above; this records the restore failure as
                    // a separate entry with no extra info.
                    logService.StoreExceptionDetails(ex, managerVersion, "");
                    await wrappedDialogService.ShowErrorDialog("Error occured when restoring files from backup.\nSkipping backup files restore.");
                }
            }
        }
    }
}
