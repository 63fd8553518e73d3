/*
 * Shows read-only device details and lets the user copy them to the clipboard or save them to a
 * text file. Every value is read from the static device class once, when the view model is
 * constructed. When the view is navigated to and the device is not initialized, the view removes
 * itself from the content region through the UI dispatcher. The copy command changes the button
 * caption to a confirmation for one second, and a flag keeps repeated clicks from scheduling extra
 * restores. The save command maps each file-write exception type to a code, then maps the code to
 * a user message.
 */
using System;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Commands;
using System.Linq;
using System.Windows;
using Common;
using LorriTia.Wrappers;
using Microsoft.Win32;
using System.IO;
using System.Security;
using System.Threading.Tasks;

namespace LorriTia.ViewModels
{
    public class DeviceInformationsViewModel : BindableBase, INavigationAware
    {
        private readonly DialogServiceWrapper wrappedDialogService;
        private readonly IRegionManager regionManager;
        public DelegateCommand RequestCloseCommand { get; private set; }
        public DelegateCommand RequestCopyToClipBoardCommand { get; private set; }
        public DelegateCommand RequestSaveToAFileCommand { get; private set; }

        public string Title { get; } = "Device Informations";
        /// <summary>
        /// Property initializers run once per instance, so later changes in the device class do not
        /// appear here.
        /// </summary>
        public string SerialNumber { get; } = Diagprog4Device.SerialNumber;
        public string UniqueSerialNumber { get; } = Diagprog4Device.UniqueSerialNumber;
        public string HardwareVersion { get; } = Diagprog4Device.HardwareVersion;
        public string SoftwareVersion { get; } = Diagprog4Device.SoftwareVersion.SoftwareVersionAsString;
        public string FirmwareVersion { get; } = Diagprog4Device.FirmwareVersion;
        /// <summary>
        /// Name and last name share the first line, and company, email and country each follow on
        /// their own line, separated by "\n".
        /// </summary>
        public string RegisteredTo { get; } = Diagprog4Device.RegistrationInformations.Name + " " + Diagprog4Device.RegistrationInformations.LastName + "\n" +
                                              Diagprog4Device.RegistrationInformations.Company + "\n" + Diagprog4Device.RegistrationInformations.Email + "\n" +
                                              Diagprog4Device.RegistrationInformations.Country;
        private string requestCopyToClipBoardButtonContent = "Copy to clipboard";
        public string RequestCopyToClipBoardButtonContent
        {
            get { return requestCopyToClipBoardButtonContent; }
            set { SetProperty(ref requestCopyToClipBoardButtonContent, value); }
        }
        /// <summary>
        /// True while a caption restore is pending, so a second click does not start another timer.
        /// </summary>
        private bool copyToClipBoardButtonContentChangingActive = false;

        public DeviceInformationsViewModel(IRegionManager regionManager,
            DialogServiceWrapper wrappedDialogService)
        {
            this.regionManager = regionManager;
            this.wrappedDialogService = wrappedDialogService;
            RequestCloseCommand = new DelegateCommand(async () => await CloseDeviceInformationsView());
            RequestCopyToClipBoardCommand = new DelegateCommand(HandleRequestCopyToClipBoard);
            RequestSaveToAFileCommand = new DelegateCommand(async () => await HandleRequestSaveToAFile());
        }

        /// <summary>
        /// Marked async void because INavigationAware declares a void return. An uninitialized
        /// device has nothing to show, so the view closes itself.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (!Diagprog4Device.IsInitialized)
                await CloseDeviceInformationsView();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        /// <summary>
        /// Finds the view by its type name in ToString and removes it on the UI dispatcher; if no
        /// view matches, nothing happens.
        /// </summary>
        private async Task CloseDeviceInformationsView()
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var viewToRequestClose = regionManager.Regions[RegionNames.ContentRegion].
                    Views.Where(t => t.ToString().Contains(nameof(LorriTia.Views.DeviceInformationsView))).SingleOrDefault();

                if (viewToRequestClose != null)
                    regionManager.Regions[RegionNames.ContentRegion].Remove(viewToRequestClose);
            }));
        }

        private void HandleRequestCopyToClipBoard()
        {
            RequestCopyToClipBoardButtonContent = "Copied!";
            // Each line is a label, a tab, the value and CRLF. For example, serial "A1" gives the
            // first line "User serial number:\tA1\r\n". An extra "\n" comes before the
            // registration block.
            Clipboard.SetText("User serial number:\t" + SerialNumber + "\r\n" +
                              "Unique serial number:\t" + UniqueSerialNumber + "\r\n" +
                              "Hardware version:\t" + HardwareVersion + "\r\n" +
                              "Software version:\t" + SoftwareVersion + "\r\n" +
                              "Firmware version:\t" + FirmwareVersion + "\r\n" +
                              "\nRegistered to:\r\n" + RegisteredTo
                             );
            // Example: clicks at 0 s and 0.5 s both set "Copied!", but only the first schedules a
            // restore, so the caption returns about 1 s after the first click.
            if (!copyToClipBoardButtonContentChangingActive)
            {
                copyToClipBoardButtonContentChangingActive = true;
                // The delay is not awaited, so the command returns at once, and the restore runs
                // when the one-second delay completes.
                Task.Delay(1000).ContinueWith(t => RestoreRequestCopyToClipBoardButtonContent());
            }
        }

        /// <summary>
        /// Clearing the flag after restoring the caption lets the next click start a new one-second
        /// cycle.
        /// </summary>
        private void RestoreRequestCopyToClipBoardButtonContent()
        {
            RequestCopyToClipBoardButtonContent = "Copy to clipboard";
            copyToClipBoardButtonContentChangingActive = false;
        }

        private async Task HandleRequestSaveToAFile()
        {
            // Builds the same text as the clipboard copy, one line at a time.
            string data = "User serial number:\t" + SerialNumber + "\r\n";
            data += "Unique serial number:\t" + UniqueSerialNumber + "\r\n";
            data += "Hardware version:\t" + HardwareVersion + "\r\n";
            data += "Software version:\t" + SoftwareVersion + "\r\n";
            data += "Firmware version:\t" + FirmwareVersion + "\r\n";
            data += "\nRegistered to:\r\n" + RegisteredTo;

            // The suggested name is the serial plus "_Device_info"; for serial "A1" the dialog
            // proposes "A1_Device_info.txt".
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                FileName = SerialNumber + "_Device_info",
                DefaultExt = ".txt",
                Filter = "Text documents (.txt)|*.txt"
            };

            // ShowDialog returns false or null when the user cancels, and only true goes on to the
            // write.
            bool? result = saveFileDialog.ShowDialog();

            if (result == true)
            {
                // 0 means the write succeeded, and 1 to 7 record which exception was caught; the
                // matching message is shown after the try block ends.
                int errorCatched = 0;
                try
                {
                    File.WriteAllText(saveFileDialog.FileName, data);
                }
                catch (ArgumentException)
                {
                    errorCatched = 1;
                }
                catch (PathTooLongException)
                {
                    errorCatched = 2;
                }
                catch (DirectoryNotFoundException)
                {
                    errorCatched = 3;
                }
                catch (IOException)
                {
                    errorCatched = 4;
                }
                catch (UnauthorizedAccessException)
                {
                    errorCatched = 5;
                }
                catch (SecurityException)
                {
                    errorCatched = 6;
                }
                catch (NotSupportedException)
                {
                    errorCatched = 7;
                }

                // Code 0 matches no case, so a successful save shows nothing. Codes 5 and 6 both
                // show the same permissions message.
                switch (errorCatched)
                {
                    case 1:
                        await ShowErrorDialog($"Can not write device informations data at selected path!");
                        break;

                    case 2:
                        await ShowErrorDialog($"Specified path or file name exceed the system-defined maximum length.");
                        break;

                    case 3:
                        await ShowErrorDialog($"Specified path is invalid (eg. not mapped drive or unsupported external drive).");
                        break;

                    case 4:
                        await ShowErrorDialog($"It was not possible to save data in the specified directory.\n" +
                                              $"Make sure writing to the specified location is allowed.");
                        break;

                    case 5:
                        await ShowErrorDialog($"Not enough permissions to save registration data into a file in selected folder.\n" +
                                              $"Did you run the application as an administrator?");
                        break;

                    case 6:
                        await ShowErrorDialog($"Not enough permissions to save registration data into a file in selected folder.\n" +
                                              $"Did you run the application as an administrator?");
                        break;

                    case 7:
                        await ShowErrorDialog($"Invalid path format.");
                        break;
                };
            }
        }

        /// <summary>
        /// Unlike the helper in the about screen, this one only shows the dialog and logs nothing.
        /// </summary>
        private async Task ShowErrorDialog(string errorMessage)
        {
            await wrappedDialogService.ShowErrorDialog(errorMessage);
        }
    }
}
