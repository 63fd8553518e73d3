/*
 * Runs the startup sequence for a DiagProg4 USB device when this view is navigated to.
 * OnNavigatedTo records which view should follow and starts Initialize without waiting for it.
 * Initialize requires exactly one HID device and opens it. It reads identity, version, limit,
 * registration and language data into the static Diagprog4Device state. It then finds the device's
 * SD card automatically, by searching removable drives, or by asking the user, and shows any new
 * server messages. Status text and dialogs are pushed to the UI through the dispatcher. Every exit
 * ends in CloseDeviceInitializationView, which navigates onward only after full success and then
 * removes this view.
 */
using Common;
using Common.Enums;
using Common.Events;
using Common.Exceptions;
using Common.Models;
using Common.Services;
using LorriTia.Services;
using LorriTia.Services.DeviceInitialization;
using LorriTia.Services.DeviceUpdate;
using LorriTia.Wrappers;
using HidLibrary;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;

namespace LorriTia.ViewModels
{
    public class DeviceInitializationViewModel : BindableBase, INavigationAware
    {
        #region Services and commands
        private readonly IRegionManager regionManager;
        private readonly IEventAggregator eventAggregator;
        private readonly IDeviceInitializationService deviceInitializationService;
        private readonly IDeviceUpdateService deviceUpdateService;
        private readonly DialogServiceWrapper wrappedDialogService;
        /// <summary>
        /// Receives exception details whenever ShowErrorDialog runs.
        /// </summary>
        private readonly LogglyLogStorageService logService;
        private readonly CheckDiskService checkDiskService;
        private readonly DiagProg4RepairService repairService;
        #endregion

        #region Fields
        /// <summary>
        /// None means the view just closes, even on success.
        /// </summary>
        private ViewsAvailableForNavigation viewToNavigateAfterInitialization;
        /// <summary>
        /// Set only at the very end of a successful Initialize; CloseDeviceInitializationView reads
        /// it to decide whether to raise the follow-up navigation event.
        /// </summary>
        private bool navigateOnFinish;

        private string currentOperationLabelText = string.Empty;
        /// <summary>
        /// Changes to "Cancelling..." once the user asks to stop and is never set back in this
        /// class.
        /// </summary>
        private string cancelInitializationButtonText = "Cancel";
        #endregion

        public string Title => "DP4 Initialization";

        public DeviceInitializationViewModel(IRegionManager regionManager,
                                             IEventAggregator eventAggregator,
                                             IDeviceUpdateService deviceUpdateService,
                                             IDeviceInitializationService deviceInitializationService,
                                             DialogServiceWrapper wrappedDialogService,
                                             LogglyLogStorageService logService,
                                             CheckDiskService checkDiskService,
                                             DiagProg4RepairService repairService)
        {
            this.regionManager = regionManager;
            this.eventAggregator = eventAggregator;
            this.deviceInitializationService = deviceInitializationService;
            this.deviceUpdateService = deviceUpdateService;
            this.wrappedDialogService = wrappedDialogService;
            this.logService = logService;
            this.checkDiskService = checkDiskService;
            this.repairService = repairService;
            // DelegateCommand takes a plain Action, so this lambda runs as an async void handler
            // that starts HandleCancelInitialization and returns at its first await.
            this.CancelInitializationCommand = new DelegateCommand(async () => await HandleCancelInitialization());
        }

        #region Properties
        public DelegateCommand CancelInitializationCommand { get; private set; }

        /// <summary>
        /// Status line; Initialize sets it only through ChangeProcessingMessage, which marshals the
        /// change to the UI thread.
        /// </summary>
        public string CurrentOperationLabelText
        {
            get { return currentOperationLabelText; }
            set { SetProperty(ref currentOperationLabelText, value); }
        }

        public string CancelInitializationButtonText
        {
            get { return cancelInitializationButtonText; }
            set { SetProperty(ref cancelInitializationButtonText, value); }
        }


        #endregion

        #region Methods
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Read before the work starts so the target is known when
            // CloseDeviceInitializationView runs at the end of Initialize.
            viewToNavigateAfterInitialization = navigationContext.Parameters.GetValue<ViewsAvailableForNavigation>("ViewToNavigateAfterInitialization");

            // The continuation hands Initialize off so OnNavigatedTo returns without waiting for
            // the device work; the resulting task is not awaited or observed here.
            Task.Delay(1)
                .ContinueWith(t =>
                {
                    return Initialize();
                });
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse an existing instance of this view model when
            // navigating to the view again.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        private async Task HandleCancelInitialization()
        {
            // The button text is changed on the UI thread, and the shared flag is set only after
            // that dispatch completes.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                CancelInitializationButtonText = "Cancelling...";
            }));
            // This is only a request. Code that polls the shared flag, such as
            // CheckIfDiskRequireDiskCheck, clears it and throws OperationCancelledByUserException,
            // which Initialize handles by closing the device.
            SharedResources.CancelOperationRequested = true;
        }

        private async Task Initialize()
        {
            // Early returns inside this block each show a dialog and close the view themselves.
            // Success and the outer catch blocks fall through to the single
            // CloseDeviceInitializationView call at the end.
            try
            {
                Diagprog4Device.InitializePlatformDiagprog4Device();
                IEnumerable<IHidDevice> usbDevices = Enumerable.Empty<IHidDevice>();

                #region Scaning and connecting to device
                await ChangeProcessingMessage("Scanning for HID devices...");
                //Wyszukiwanie urządzenia DiagProg4 wśród dostępnych urządzeń usb
                usbDevices = deviceInitializationService.GetHidDevices();
                // Exactly one device is required, because every later step talks to a single
                // direct handler; zero or several devices stop initialization.
                int devicesCount = usbDevices.Count();
                if (devicesCount == 0)
                {
                    await ShowErrorDialog(null, $"No matching device found.\nMake sure the device is properly connected and try again!");
                    await CloseDeviceInitializationView();
                    return;
                }
                if (devicesCount > 1)
                {
                    await ShowErrorDialog(null, $"More than 1 Diagprog4 devices found. Please make sure only one is connected and try again!");
                    await CloseDeviceInitializationView();
                    return;
                }

                await ChangeProcessingMessage("DiagProg4 device found.\nTrying to create direct handler...");
                //Podłączona jedna DP4, wiec tworzę bezposredni handler do niej
                PlatformDiagprog4Device.DeviceDirectHandler = usbDevices.Single();
                //Aktywuję eventy na tym urzadzeniu
                PlatformDiagprog4Device.DeviceDirectHandler.MonitorDeviceEvents = true;
                await ChangeProcessingMessage("Opening communication...");
                //Otwieram komunikację z urządzeniem
                PlatformDiagprog4Device.DeviceDirectHandler.OpenDevice(DeviceMode.Overlapped, DeviceMode.Overlapped, ShareMode.ShareRead | ShareMode.ShareWrite);
                //Zapisuję informację o statusie podłączenia urządzenia
                Diagprog4Device.IsConnected = PlatformDiagprog4Device.DeviceDirectHandler.IsOpen;
                #endregion

                #region Getting userSerialNumber
                await ChangeProcessingMessage("Getting device serial number...");
                // Empty placeholder so data is definitely assigned; the service call overwrites it
                // before either serial number is derived.
                byte[] data = new byte[0];
                try
                {
                    data = await deviceInitializationService.GetDeviceSerialNumberData();
                    // Both serial values come from the same bytes: a big-endian number for the
                    // user serial and the last six hex digits for the other.
                    Diagprog4Device.UserSerialNumber = GetDeviceUserSerialNumber(data);
                    Diagprog4Device.SerialNumber = GetDeviceSerialNumber(data);
                }
                catch (CommunicationClosedViaPluggedUSBPortException)
                {
                    // The same exception thrown by a later step is handled by the outer catch,
                    // which shows the same text before the final close.
                    await ShowErrorDialog(null, $"Device is not connected or communication with the USB port has been interrupted.\nTry plugging the USB cable into a different USB port (try not to use USB hubs and USB 3.0 ports).");
                    await CloseDeviceInitializationView();
                    return;
                }
                #endregion

                #region Getting uniqueSerialNumber
                await ChangeProcessingMessage("Getting unique serial number...");
                Diagprog4Device.UniqueSerialNumber = await deviceInitializationService.GetDeviceUniqueSerialNumber();
                #endregion

                #region Getting drive specification (letter)
                await ChangeProcessingMessage("Extracting drive specification...");
                string driveLetter = string.Empty;
                try
                {
                    // First method: a service extracts the drive letter. An empty result falls
                    // through to the removable-drive search below.
                    driveLetter = DriveLetterExtractorService.Extract();
                    if (!string.IsNullOrEmpty(driveLetter))
                    {
                        await ChangeProcessingMessage("Checking whether the Check Disk utility should be run...");
                        // Check Disk is offered only when the volume reports a dirty bit, and
                        // initialization continues whether the user accepts or declines.
                        if (CheckIfDiskRequireDiskCheck(driveLetter))
                        {
                            string messageToShow = $"DiagProg4 memory card was detected on drive {driveLetter} but there might be a problem with some files.\nDo you want to scan and fix errors on this memory card?\nClick 'Confirm' to run Microsoft Check Disk tool or 'Close' to continue without scanning.";
                            if (await wrappedDialogService.ShowConfirmCancelDialog(messageToShow) == ButtonResult.OK)
                            {
                                await ChangeProcessingMessage($"Running Check Disk utility and fixing problems...\nDo not interrupt the process!");
                                await checkDiskService.Run(driveLetter);
                            }
                        }
                    }
                }
                catch (MoreThanOneDeviceConnectedException)
                {
                    //Wyjątek nie może wystąpić, ponieważ nie zostało wykryte więcej niż 1 urządzenie
                }
                catch (DeviceNotFoundException ex) 
                {
                    // The exception's own message is shown to the user.
                    await ShowErrorDialog(null, ex.Message);
                    await CloseDeviceInitializationView();
                    return;
                }
                catch (System.TypeInitializationException) 
                {
                    //Program może spróbować inaczej znaleźć urządzenie
                }
                catch (UnauthorizedAccessException) 
                {
                    await ShowErrorDialog(null, $"Not enough permissions to find DiagProg4 SD card in the system automatically.\nDid you run the application as an administrator?");
                    await CloseDeviceInitializationView();
                    return;
                } 

                // Second method: look for an SW_Files folder at the root of removable drives.
                if (string.IsNullOrEmpty(driveLetter))
                {
                    await ChangeProcessingMessage($"Could not get drive specification. Trying second method...");

                    //Jeżeli wcześniej nie udało się rozpoznać urządzenia automatycznie, to sprawdzam czy na dowolnym podłączonym w systemie dysku wymiennym jest folder SW_Files
                    DriveInfo[] drivesInfo = DriveInfo.GetDrives();
                    List<string> fittingDrives = new List<string>();
                    // Only drives typed Removable are checked; fixed and network drives never
                    // match here.
                    foreach (var drive in drivesInfo.Where(disk => disk.DriveType == DriveType.Removable))
                    {
                        if (System.IO.Directory.Exists(System.IO.Path.Combine(drive.RootDirectory.FullName, "SW_Files")))
                        {
                            await ChangeProcessingMessage($"Checking if {drive.Name} has SW_Files folder...");

                            fittingDrives.Add(drive.RootDirectory.FullName);
                        }
                    }
                    //Jeżeli znajdę dokładnie 1 dysk poprawny to z automatu wybieram go jako dysk DP4
                    if (fittingDrives.Count == 1)
                    {
                        // A single match is picked automatically. Zero or several matches leave
                        // driveLetter empty, so the user is asked next.
                        driveLetter = fittingDrives.First();
                        await ChangeProcessingMessage($"Setting {driveLetter} as path for SD card...");

                        // Even an automatic pick is flagged as user-selected, so it goes through
                        // the same SW_Files validation as a manual choice.
                        Diagprog4Device.DriveLetterSelectedByUser = true;
                    }
                }

                // Third method: the user picks a folder. Closing the folder dialog without a
                // choice throws OperationCanceledException, which ends initialization here.
                if (string.IsNullOrEmpty(driveLetter))
                {
                    await ChangeProcessingMessage($"Could not find the proper SD card automatically. Asking user for help...");

                    try
                    {
                        string message = "Program was unable to automatically detect and connect to the device's SD card.\nSelect the correct SD card or a folder to save files.";
                        await wrappedDialogService.ShowConfirmDialog(message);
                        driveLetter = await SelectWorkingFolderForUnconnectedDevice();
                        Diagprog4Device.DriveLetterSelectedByUser = true;
                    }
                    catch (OperationCanceledException) 
                    {
                        string message = "Operation cancelled by user!";
                        await wrappedDialogService.ShowConfirmDialog(message);
                        await CloseDeviceInitializationView();
                        return;
                    }
                }

                // From here the value may be a drive root or any folder the user picked.
                Diagprog4Device.DriveLetter = driveLetter;

                //Walidacja folderu wybranego przez usera - czy zawiera SW_Files
                if (Diagprog4Device.DriveLetterSelectedByUser)
                {
                    await ChangeProcessingMessage($"Validating path provided by user...");

                    try
                    {
                        // Validation may prompt the user. The catches below turn path and
                        // permission failures from the directory scan into an error dialog and an
                        // early close.
                        await UsersSelectedDriveValidation(driveLetter);
                    }
                    catch (ArgumentException ex)
                    {
                        await ShowErrorDialog(ex, $"Can not validate data at selected path!");
                        await CloseDeviceInitializationView();
                        return;
                    }
                    catch (System.IO.PathTooLongException ex)
                    {
                        await ShowErrorDialog(ex, $"Specified path or file name exceed the system-defined maximum length.");
                        await CloseDeviceInitializationView();
                        return;
                    }
                    catch (System.IO.DirectoryNotFoundException ex)
                    {
                        await ShowErrorDialog(ex, $"Specified path is invalid (eg. not mapped drive or unsupported external drive).");
                        await CloseDeviceInitializationView();
                        return;
                    }
                    catch (System.IO.IOException ex)
                    {
                        await ShowErrorDialog(ex, $"It was not possible to validate specified directory.\nMake sure reading from the specified location is allowed.");
                        await CloseDeviceInitializationView();
                        return;
                    }
                    catch (System.UnauthorizedAccessException)
                    {
                        await ShowErrorDialog(null, $"Not enough permissions to read files in selected folder.\nDid you run the application as an administrator?");
                        await CloseDeviceInitializationView();
                        return;
                    }
                    catch (System.Security.SecurityException ex)
                    {
                        await ShowErrorDialog(ex, $"Not enough permissions to read files in selected folder.\nDid you run the application as an administrator?");
                        await CloseDeviceInitializationView();
                        return;
                    }
                    catch (System.NotSupportedException ex)
                    {
                        await ShowErrorDialog(ex, $"Invalid path format provided.");
                        await CloseDeviceInitializationView();
                        return;
                    }
                }
                
                // Free space is recalculated only after DriveLetter has been set above.
                await ChangeProcessingMessage("Getting free disk space...");
                try
                {
                    //Wyliczanie wolnej przestrzeni dyskowej na urządzeniu DP4
                    Diagprog4Device.RecalculateFreeDiskSpace();
                }
                catch (UnauthorizedAccessException)
                {
                    await ShowErrorDialog(null, $"Not enough permissions to calculate free disk space on DiagProg4 SD card.\nDid you run the application as an administrator?");
                    await CloseDeviceInitializationView();
                    return;
                }
                #endregion

                #region Getting deviceActivationCounter
                await ChangeProcessingMessage("Getting device activation counter...");
                // The following reads run strictly one after another. Any exception from them goes
                // to the outer catch blocks, which end initialization.
                Diagprog4Device.ActivationCounter = await deviceInitializationService.GetDeviceActivationCounter();
                #endregion

                #region Getting deviceTimestamp
                await ChangeProcessingMessage("Getting device timestamp...");
                Diagprog4Device.DeviceTimestamp = await deviceInitializationService.GetDeviceTimestamp();
                #endregion

                #region Getting deviceSoftwareVersion
                await ChangeProcessingMessage("Getting device software version...");
                Diagprog4Device.SoftwareVersion = await deviceInitializationService.GetDeviceSoftwareUpdateVersion();
                #endregion

                #region Getting deviceHardwareVersion
                await ChangeProcessingMessage("Getting device hardware version...");
                Diagprog4Device.HardwareVersion = await deviceInitializationService.GetDeviceHardwareUpdateVersion();
                #endregion

                #region Getting deviceFirmwareVersion
                await ChangeProcessingMessage("Getting device firmware version...");
                Diagprog4Device.FirmwareVersion = await deviceInitializationService.GetDeviceFirmwareUpdateVersion();
                #endregion

                #region Getting deviceProgramLimits
                await ChangeProcessingMessage("Getting device program limits...\nThis task can take up to 3 minutes!");
                Diagprog4Device.ProgramLimits = await deviceInitializationService.GetDeviceProgramLimits();
                #endregion

                #region Getting registrationDataCounter
                await ChangeProcessingMessage("Getting device registration counter...");
                Diagprog4Device.RegistrationDataCounter = await deviceInitializationService.GetRegistrationDataCounter();
                #endregion

                #region Getting language
                await ChangeProcessingMessage("Getting device language...");
                Diagprog4Device.Language = await deviceInitializationService.GetDeviceLanguage();
                #endregion

                #region Sprawdzanie czy urządzenie zarejestrowane
                await ChangeProcessingMessage("Checking if device is registered...");
                //ściągam zapisane w urzadzeniu informacje na temat rejestracji
                Diagprog4Device.IsRegistered = await deviceInitializationService.IsDeviceRegistered();
                // Registration details are fetched only for a registered device; otherwise
                // RegistrationInformations keeps whatever it held before.
                if (Diagprog4Device.IsRegistered)
                {
                    await ChangeProcessingMessage("Getting registration informations...");
                    Diagprog4Device.RegistrationInformations = await deviceInitializationService.GetRegistrationInformations();
                }
                #endregion

                #region Pobranie informacji o nowych Server Message i wyświetlenie ich w popupie
                await ChangeProcessingMessage("Getting device server messages counter...");
                Diagprog4Device.ServerMessagesCounter = await deviceInitializationService.GetServerMessagesCounter().ConfigureAwait(true);
                await ChangeProcessingMessage("Checking if there are new messages for device...");
                try
                {
                    //Sprawdzenie czy są jakieś nowe wiadomości dla urządzenia
                    uint serialNumber = Diagprog4Device.UserSerialNumber;
                    byte language = Diagprog4Device.Language;
                    ushort serverMessagesCounter = Diagprog4Device.ServerMessagesCounter;
                    string deviceSoftwareVersion = Diagprog4Device.SoftwareVersion.SoftwareVersionAsString;
                    string managerVersion = "2.24.01.23";
                    // The device's stored counter is sent with its serial number, language and
                    // versions, and the JSON reply is deserialized into ServerMessage.
                    string responseString = await FenvabexServerDownloader.DownloadServerMessages(serialNumber, language, serverMessagesCounter, deviceSoftwareVersion, managerVersion).ConfigureAwait(true);
                    Diagprog4Device.ServerMessage = JsonConvert.DeserializeObject<ServerMessagesResponseModel>(responseString);
                }
                catch (Exception) { }

                // Download or parse failures are swallowed, so initialization still finishes. In
                // that case only whatever ServerMessage already held is shown; an empty response
                // leaves it null.
                if (Diagprog4Device.ServerMessage?.Messages != null && Diagprog4Device.ServerMessage.Messages.Count > 0)
                {
                    await ChangeProcessingMessage("Showing new messages from the server...");
                    
                    //Wyświetlenie informacji z serwera o nowych wiadomościach dla urządzenia
                    foreach (var message in Diagprog4Device.ServerMessage.Messages)
                    {
                        // Header, body and footer are joined with no separator. Each message gets
                        // its own dialog, awaited before the next one is shown.
                        string finalMessage = message.Header + message.Body + message.Footer;
                        await wrappedDialogService.ShowNewFenvabexMessageDialog(finalMessage).ConfigureAwait(continueOnCapturedContext: true);
                        
                    }

                    await ChangeProcessingMessage("Setting new device server messages counter...");
                    //Zapisanie informacji o nowym liczniku wiadomości serwera w urządzeniu
                    ushort newServerMessageCounter = Convert.ToUInt16(Diagprog4Device.ServerMessagesCounter + Diagprog4Device.ServerMessage.Messages.Count);
                    await deviceInitializationService.SetNewServerMessagesCounter(newServerMessageCounter);
                }
                #endregion

                #region Informowanie modułu o zakończeniu procesu inicjalizacji urządzenia
                await ChangeProcessingMessage("DiagProg4 initialized. Informing user...");
                // The device is marked initialized and the event published before the view closes;
                // navigateOnFinish then lets CloseDeviceInitializationView raise the requested
                // navigation.
                Diagprog4Device.IsInitialized = true;
                eventAggregator.GetEvent<DeviceInitializedEvent>().Publish();
                navigateOnFinish = true;
                #endregion
            }
            catch (CommunicationClosedViaPluggedUSBPortException)
            {
                // ShowErrorDialog also closes and disposes the handler if it is still open.
                await ShowErrorDialog(null, $"Device is not connected or communication with the USB port has been interrupted.\nTry plugging the USB cable into a different USB port (try not to use USB hubs and USB 3.0 ports).");
            }
            catch (OperationCancelledByUserException)
            {
                // The handler is released directly here because this path shows a plain message
                // instead of going through ShowErrorDialog, which otherwise does the release.
                PlatformDiagprog4Device.DeviceDirectHandler.CloseDevice();
                PlatformDiagprog4Device.DeviceDirectHandler.Dispose();
                string message = "Operation cancelled by user!";
                await wrappedDialogService.ShowConfirmDialog(message);
            }
            catch (AccessViolationException ex)
            {
                await ShowErrorDialog(ex, $"AccessViolationException.");
            }
            catch (CouldNotGetValidResponseFromTheDeviceException)
            {
                // An invalid device response triggers a repair instead of an error dialog. The
                // device is released and the view still closes afterwards, without navigating.
                PlatformDiagprog4Device.DeviceDirectHandler.CloseDevice();
                PlatformDiagprog4Device.DeviceDirectHandler.Dispose();
                await ChangeProcessingMessage($"Trying to fix problems with initialization...");
                await repairService.Repair().ConfigureAwait(true);
            }
            catch (ArgumentException ex)
            {
                // Catches ArgumentException thrown outside the drive-validation block, which
                // handles its own ArgumentException.
                await ShowErrorDialog(ex, $"Can not read current update details from device memory.\nCan not initialize device.");
            }
            catch (Exception ex)
            {
                // Catch-all: any other failure is logged with its exception and shown with its
                // message.
                await ShowErrorDialog(ex, $"Unhandled exception occured: {ex.Message}");
            }

            // Reached after success and after every outer catch. Navigation follows only when
            // navigateOnFinish was set.
            await CloseDeviceInitializationView();
        }

        private async Task CloseDeviceInitializationView()
        {
            // Without a running WPF Application there is no dispatcher to use, so nothing is
            // navigated or removed.
            if (Application.Current != null)
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Navigation is raised before the view is removed, inside the same UI-thread
                    // action.
                    if (navigateOnFinish && viewToNavigateAfterInitialization != ViewsAvailableForNavigation.None)
                    {
                        RaiseEventForNavigation(viewToNavigateAfterInitialization);
                    }

                    // The view is found by its type-name text. SingleOrDefault throws if more than
                    // one view in ContentRegion matches, and returns null when none is left to
                    // remove.
                    object viewToRemove = regionManager.Regions[RegionNames.ContentRegion].Views.Where(t => t.ToString().Contains("DeviceInitializationView")).SingleOrDefault();
                    if (viewToRemove != null)
                    {
                        regionManager.Regions[RegionNames.ContentRegion].Remove(viewToRemove);
                    }

                }));
            }
        }

        private uint GetDeviceUserSerialNumber(byte[] serialNumberData)
        {
            // Treats bytes 0 to 3 as a big-endian number: 00 01 02 03 gives 1*65536 + 2*256 + 3 =
            // 66051. Data shorter than four bytes throws IndexOutOfRangeException.
            return (uint)(serialNumberData[3] + serialNumberData[2] * 0x100 + serialNumberData[1] * 0x10000 + serialNumberData[0] * 0x1000000);
        }

        private string GetDeviceSerialNumber(byte[] serialNumberData)
        {
            // BitConverter.ToString yields pairs like "00-01-02-03", and removing the dashes gives
            // "00010203". The last six hex digits, "010203", are the last three bytes; fewer than
            // three bytes makes Substring throw.
            string allPlainSerialNumberDigits = BitConverter.ToString(serialNumberData).Replace("-", "");
            return allPlainSerialNumberDigits.Substring(allPlainSerialNumberDigits.Length-6);
        }

        private async Task ChangeProcessingMessage(string newProcessingMesage)
        {
            // Awaiting the dispatcher operation means the label has changed on the UI thread
            // before the next initialization step runs.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                CurrentOperationLabelText = newProcessingMesage;
            }));
        }

        private async Task<string> SelectWorkingFolderForUnconnectedDevice()
        {
            // The WinForms folder dialog is shown modally on the UI thread through the dispatcher,
            // and its result is read only after that call completes.
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.DialogResult.None;
            await Application.Current.Dispatcher.BeginInvoke(new Action(() => dialogResult = dlg.ShowDialog()));

            if (dialogResult == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath) && !string.IsNullOrEmpty(dlg.SelectedPath))
            {
                return dlg.SelectedPath;
            }

            // Any result other than OK with a non-blank path counts as a cancel. Initialize turns
            // it into an "Operation cancelled by user!" message and closes the view.
            throw new OperationCanceledException();
        }

        private bool CheckIfDiskRequireDiskCheck(string driveLetter)
        {
            // Upper-cased so it can be compared directly with the volume's DriveLetter below, for
            // example "e:" becomes "E:".
            driveLetter = driveLetter.ToUpper();
            // Backslashes and single quotes are escaped because the value is embedded in a quoted
            // WQL string literal.
            string escapedDriveLetter = driveLetter.Replace("\\", "\\\\").Replace("'", "\\'");

            using ManagementObjectSearcher query = new ManagementObjectSearcher($"SELECT DirtyBitSet,BlockSize,DriveLetter,Label FROM Win32_Volume WHERE DriveLetter = '{escapedDriveLetter}'");
            using ManagementObjectCollection volumes = query.Get();
            foreach (ManagementObject currentDisk in volumes)
            {
                // Checked once per returned volume. A pending cancel request is consumed by
                // resetting the flag and then raised as OperationCancelledByUserException.
                if (SharedResources.CancelOperationRequested)
                {
                    SharedResources.CancelOperationRequested = false;
                    throw new Common.Exceptions.OperationCancelledByUserException();
                }

                // Re-checks the letter the query filtered on, and skips volumes whose property is
                // missing or not a string.
                if (currentDisk["DriveLetter"] is string letter && letter == driveLetter)
                {
                    // The property is compared as text, so only a string form of "True" counts as
                    // dirty; a null value counts as clean.
                    if (currentDisk["DirtyBitSet"]?.ToString() is string dirtyBitSet && dirtyBitSet == "True")
                    {
                        return true;
                    }
                }
            }

            // No matching volume, or none with the dirty bit set, means Check Disk is not offered.
            return false;
        }

        private async Task UsersSelectedDriveValidation(string driveLetter)
        {
            // Walks each ancestor of the chosen path and looks for a subdirectory whose full path
            // contains "sw_files" in any case. For "D:\Data\Dev" it lists "D:\" and then
            // "D:\Data\"; the chosen folder itself is never listed.
            string[] directories = driveLetter.Split(new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar });
            string currentDirectory = string.Empty;

            for (int i = 0; i <= directories.Length - 2; i++)
            {
                currentDirectory += directories[i] + "\\";
                // Stops once the rebuilt prefix equals the whole selection. A root such as "E:\"
                // splits into "E:" and "", so it stops on the first pass without listing anything.
                if (driveLetter == currentDirectory) break;

                if (System.IO.Directory.GetDirectories(currentDirectory).Any(t => t.ToLower().Contains("sw_files")))
                {
                    string message = $"Selected directory: '{driveLetter}' but 'SW_Files' folder found also at '{currentDirectory}'.\nClick 'Confirm' to keep user's selected path or 'Close' to stop the initialization and start over.";
                    // Confirm accepts the selection and stops the scan. Close cancels the
                    // initialization.
                    if (await wrappedDialogService.ShowConfirmCancelDialog(message) == ButtonResult.OK) return;
                    else throw new OperationCancelledByUserException();
                }
            }
        }

        private async Task ShowErrorDialog(Exception exception, string errorMessage, string additionalInfos = "")
        {
            // An open handler is closed and disposed before the dialog appears; a null or unopened
            // handler is left alone.
            if (PlatformDiagprog4Device.DeviceDirectHandler != null)
            {
                if (PlatformDiagprog4Device.DeviceDirectHandler.IsOpen)
                {
                    PlatformDiagprog4Device.DeviceDirectHandler.CloseDevice();
                    PlatformDiagprog4Device.DeviceDirectHandler.Dispose();
                }
            }

            // Several callers pass a null exception; additionalInfos is always empty here, because
            // no caller in this class supplies it.
            logService.StoreExceptionDetails(exception, additionalInfos);

            await wrappedDialogService.ShowErrorDialog(errorMessage);
        }

        /// <summary>
        /// None and unlisted values publish nothing.
        /// </summary>
        private void RaiseEventForNavigation(ViewsAvailableForNavigation viewToNavigateAfterInitialization)
        {
            switch (viewToNavigateAfterInitialization)
            {
                case ViewsAvailableForNavigation.DeviceInformations:
                    eventAggregator.GetEvent<NavigateToDeviceInformationsViewEvent>().Publish();
                    break;
                case ViewsAvailableForNavigation.DeviceUpdate:
                    eventAggregator.GetEvent<NavigateToDeviceUpdateViewEvent>().Publish();
                    break;
                case ViewsAvailableForNavigation.FileSynchronization:
                    eventAggregator.GetEvent<NavigateToFileSynchronizationViewEvent>().Publish();
                    break;
                case ViewsAvailableForNavigation.SupportDataSending:
                    eventAggregator.GetEvent<NavigateToSendSupportDataViewEvent>().Publish();
                    break;
                case ViewsAvailableForNavigation.SDCardOpen:
                    eventAggregator.GetEvent<NavigateToOpenSDCardEvent>().Publish();
                    break;
                case ViewsAvailableForNavigation.Registration:
                    eventAggregator.GetEvent<NavigateToRegistrationViewEvent>().Publish();
                    break;
                default:
                    break;
            }
        }
        #endregion

    }
}
