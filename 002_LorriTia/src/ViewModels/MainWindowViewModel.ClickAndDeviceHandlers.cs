/*
 * Handles the main window's button clicks and the device's lifecycle. Each button that needs the
 * device first checks Diagprog4Device.IsInitialized: when it is false, the content region
 * navigates to DeviceInitializationView with the target view passed as a parameter; otherwise it
 * navigates straight to the target view. HandleDeviceInitializedEvent updates the header,
 * subscribes to HID removal and starts a one-second polling loop over the card's drive. Removal
 * and lost connection both end in HandleDisconnectButtonClicked and an error dialog. The static
 * flags on Diagprog4Device are the state these handlers share.
 */
using Common;
using Common.Enums;
using Common.Exceptions;
using Common.Services;
using Common.StaticResources;
using LorriTia.Wrappers;
using HidLibrary;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace LorriTia.ViewModels
{
    /// <summary>
    /// MainWindowViewModel class.
    /// </summary>
    public partial class MainWindowViewModel : BindableBase, INavigationAware
    {
        #region Mouse events

        /// <summary>
        /// The connect and disconnect buttons change only the description text on hover, not an
        /// image.
        /// </summary>
        private void HandleDisconnectButtonMouseLeave() => DescriptionLabelContent = string.Empty;

        private void HandleDisconnectButtonMouseEnter() => DescriptionLabelContent = StringDescriptions.DisconnectButtonDescription;

        private void HandleConnectButtonMouseLeave() => DescriptionLabelContent = string.Empty;

        private void HandleConnectButtonMouseEnter() => DescriptionLabelContent = StringDescriptions.ConnectButtonDescription;

        #endregion

        #region Buttons click

        private async Task HandleDownloadUpdateButtonClicked()
        {
            // Without initialization, the handler only starts the initializer with this view as
            // its destination and returns.
            if (Diagprog4Device.IsInitialized == false)
            {
                await RunDeviceInitializer(ViewsAvailableForNavigation.DeviceUpdate);
                return;
            }

            // At this point IsInitialized is always true, because the false case returned above.
            if (Diagprog4Device.IsInitialized)
            {                
                regionManager.RequestNavigate(RegionNames.ContentRegion, "DownloadUpdateView");
            }
        }

        private async Task HandleFilesSynchronizationButtonClicked()
        {
            if (Diagprog4Device.IsInitialized == false)
            {
                await RunDeviceInitializer(ViewsAvailableForNavigation.FileSynchronization);
                return;
            }

            if (Diagprog4Device.IsInitialized)
            {               
                regionManager.RequestNavigate(RegionNames.ContentRegion, "FileSynchronizationView");
            }
        }

        private async Task HandleSendSupportDataButtonClicked()
        {
            if (Diagprog4Device.IsInitialized == false)
            {
                await RunDeviceInitializer(ViewsAvailableForNavigation.SupportDataSending);
                return;
            }

            if (Diagprog4Device.IsInitialized)
            {
                regionManager.RequestNavigate(RegionNames.ContentRegion, "SupportDataSendingView");
            }
        }

        private async Task HandleViewMemoryCardDataButtonClicked()
        {
            if (Diagprog4Device.IsInitialized == false)
            {
                await RunDeviceInitializer(ViewsAvailableForNavigation.SDCardOpen);
                return;
            }

            // An empty DriveLetter makes the click do nothing. UseShellExecute hands the drive
            // path to the shell, which opens it with the default handler.
            if (Diagprog4Device.IsInitialized == true && Diagprog4Device.DriveLetter != string.Empty)
            {
                // Catch blocks run from specific to general; each one logs through ShowErrorDialog
                // and shows its own message.
                try
                {
                    ProcessStartInfo processStartInfo = new()
                    {
                        UseShellExecute = true,
                        FileName = Diagprog4Device.DriveLetter
                    };

                    Process.Start(processStartInfo);
                }
                catch (InvalidOperationException ex)
                {
                    await ShowErrorDialog(ex, "An attempt was made to open a drive with invalid drive path.\nCan not open drive with data.");
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    string errorMessage = "An attempt was made to open a drive with invalid name or the path length exceeds the system-specified maximum.\nCan not open drive with data.";
                    await ShowErrorDialog(ex, errorMessage);
                }
                catch (Exception ex)
                {
                    string errorMessage = "Unexpected error occurred!\nOur team has been informed about the problem and will take a look at it.";
                    await ShowErrorDialog(ex, errorMessage);
                }
            }
        }

        private async Task HandleRegisterDeviceButtonClicked()
        {
            if (Diagprog4Device.IsInitialized == false)
            {
                await RunDeviceInitializer(ViewsAvailableForNavigation.Registration);
                return;
            }

            // Uses the cached IsRegistered flag; an already registered device gets a notice and no
            // navigation.
            if (Diagprog4Device.IsRegistered)
            {
                await wrappedDialogService.ShowConfirmDialog("Device is already registered!");
                return;
            }

            regionManager.RequestNavigate(RegionNames.ContentRegion, "RegistrationView");
        }

        private async Task HandleShowDeviceInformationsButtonClicked()
        {
            if (Diagprog4Device.IsInitialized == false)
            {
                await RunDeviceInitializer(ViewsAvailableForNavigation.DeviceInformations);
                return;
            }

            if (Diagprog4Device.IsInitialized)
            {
                regionManager.RequestNavigate(RegionNames.ContentRegion, "DeviceInformationsView");
            }
        }

        /// <summary>
        /// The only button handler that works without an initialized device.
        /// </summary>
        private void HandleShowSoftwareInformationsButtonClicked() => regionManager.RequestNavigate(RegionNames.ContentRegion, "AboutView");
        
        private async Task HandleConnectButtonClicked()
        {
            // None asks the initializer to connect without moving on to any view afterwards.
            await RunDeviceInitializer(ViewsAvailableForNavigation.None);
        }

        /// <summary>
        /// Clearing IsInitialized also stops the polling loop at its next check and makes
        /// HandleDeviceRemovedEvent ignore later removals.
        /// </summary>
        private void HandleDisconnectButtonClicked()
        {
            Diagprog4Device.IsInitialized = false;
            IsDeviceSerialNumberLabelVisible = false;
            IsConnectButtonVisible = true;
        }

        #endregion

        #region Events from base
        private void HandleDeviceInitializedEvent()
        {
            // The connect button and the serial-number label show opposite states, and
            // registration stays enabled only for a device that is not yet registered.
            IsConnectButtonVisible = !Diagprog4Device.IsInitialized;
            IsDeviceSerialNumberLabelVisible = Diagprog4Device.IsInitialized;
            IsRegisterDeviceButtonEnabled = !Diagprog4Device.IsRegistered;
            DeviceSerialNumberLabelContent = $"Device SN: {Diagprog4Device.SerialNumber}";

            // Event monitoring on the device handler is switched on before the Removed
            // subscription below.
            PlatformDiagprog4Device.DeviceDirectHandler.MonitorDeviceEvents = true;

            // On removal, HandleDeviceRemovedEvent acts only if the device is still marked as
            // initialized.
            PlatformDiagprog4Device.DeviceDirectHandler.Removed += async () => 
            await HandleDeviceRemovedEvent();

            // StartCheckingSDCardRemoval is async void, so this call returns at its first await
            // and the polling continues alone.
            StartCheckingSDCardRemoval();
        }
        #endregion

        #region Services

        private async Task RunDeviceInitializer(ViewsAvailableForNavigation viewToNavigateAfterInitialization)
        {
            // The destination view travels under the key ViewToNavigateAfterInitialization.
            NavigationParameters navigationParams = new()
            {
                { "ViewToNavigateAfterInitialization", viewToNavigateAfterInitialization }
            };

            // Navigation is queued on the WPF dispatcher so it runs on the UI thread; awaiting the
            // operation waits until it has run.
            await System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                regionManager.RequestNavigate(RegionNames.ContentRegion, "DeviceInitializationView", navigationParams);
            });
        }

        private async Task HandleDeviceRemovedEvent()
        {
            // Skipped when a disconnect has already happened, so the polling loop and this handler
            // do not both report the same loss.
            if (Diagprog4Device.IsInitialized)
            {
                HandleDisconnectButtonClicked();
                await ShowErrorDialog(null, "DiagProg4 removed!\nRe-initialization will be required.");
            }
        }

        private async Task CheckIfApplicationUpdateIsAvailable()
        {
            // Every failure, from the request to the dialog, is caught below and dropped without
            // logging, so this check never shows an error.
            try
            {
                var httpClient = httpClientFactory.CreateClient(AppConsts.HttpClientName);

                string responseString = await httpClient.GetStringAsync("http://updates.example/diagprog/DP4/version");

                // Empty or whitespace-only replies skip the dialog; IsNullOrWhiteSpace already
                // covers the empty case.
                if (!string.IsNullOrEmpty(responseString) && !string.IsNullOrWhiteSpace(responseString))
                {
                    if (!responseString.StartsWith("2."))
                    {
                        return;
                    }

                    // An exact match with this hard-coded version string means there is nothing to
                    // offer.
                    if (responseString == "2.24.01.23")
                    {
                        return;
                    }

                    string description = "There is a new version of this application on the server.\nUsing the latest version of the application allows to eliminate the reported problems and implement appropriate corrections.";
                    string url = "http://updates.example/diagprog/DP4/DiagProg4_Manager_install.exe";
                    string applyButtonText = "Close application and download new version";
                    string denyButtonText = "Update later";

                    await wrappedDialogService.ShowApplicationUpdateAvailableDialog(description, url, applyButtonText, denyButtonText);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs first and then shows the dialog; callers pass null when there is no exception to
        /// record.
        /// </summary>
        private async Task ShowErrorDialog(Exception exception, string errorMessage, string additionalInfos = "")
        {
            logService.StoreExceptionDetails(exception, additionalInfos);
            await wrappedDialogService.ShowErrorDialog(errorMessage);
        }

        private async Task HandleShowBetaUpdatePossibleButtonClicked()
        {
            try
            {
                string description = "We need testers for the new version of this application. Would you like to download, install and try it now?\nCurrent version of this application WILL NOT be uninstalled and you will be able to continue using it!";
                string url = "http://updates.example/diagprog/DP4/beta/DiagProg4_Manager_Beta.exe";
                string applyButtonText = "Close application and download BETA version";
                string denyButtonText = "Maybe later";

                await wrappedDialogService.ShowApplicationUpdateAvailableDialog(description, url, applyButtonText, denyButtonText);
                // The beta button is hidden only after the dialog returns normally; if it throws,
                // the button stays visible.
                IsShowBetaUpdatePossibleButtonVisible = false;
            }
            catch (Exception)
            {
            }
        }

        private async void StartCheckingSDCardRemoval()
        {
            try
            {
                // A null root throws DeviceNotFoundException, which the catch below treats like a
                // lost connection.
                string rootPath = Path.GetPathRoot(Diagprog4Device.DriveLetter) ?? throw new DeviceNotFoundException();

                while (Diagprog4Device.IsInitialized)
                {
                    // Finds the drive whose name starts with the card's root, for example "E:\";
                    // if two drives match, SingleOrDefault throws and the catch handles it as a
                    // lost connection.
                    DriveInfo? driveInfo = DriveInfo.GetDrives().Where(drive => drive.Name.StartsWith(rootPath)).SingleOrDefault();

                    bool isDeviceConnected = PlatformDiagprog4Device.DeviceDirectHandler.IsConnected;

                    // Any of these counts as lost: the drive is gone, the drive is not ready, or
                    // the HID handle reports it is disconnected.
                    if (driveInfo == null || driveInfo.IsReady == false || isDeviceConnected == false)
                    {
                        // While the device is building support data, a lost drive is tolerated and
                        // polling goes on.
                        if (Diagprog4Device.SupportDataIsBeingCreatedByDevice == false)
                        {
                            HandleDisconnectButtonClicked();
                            await ShowErrorDialog(null, "DiagProg4 Manager lost connection with the DP4 device!\nRe-initialization will be required.");
                            return;
                        }
                    }

                    // Checks once a second until a disconnect clears IsInitialized.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
            catch (Exception)
            {
                // Any exception in the loop ends monitoring the same way a detected loss does.
                HandleDisconnectButtonClicked();
                await ShowErrorDialog(null, "DiagProg4 Manager lost connection with the DP4 device!\nRe-initialization will be required.");
            }
        }
        #endregion
    }
}
