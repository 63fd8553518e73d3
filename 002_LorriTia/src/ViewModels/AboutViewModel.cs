/*
 * Runs the license screen shown in the main content region. On navigation it reads the shared
 * acceptance flag and chooses between showing the accept/reject buttons or a close button.
 * Accepting writes a value under a current-user registry subkey and sets the shared flag, then
 * removes the view from the content region on the UI dispatcher. Rejecting shuts the application
 * down. A third command opens the full agreement text file through the shell, and any failure is
 * logged and shown in an error dialog.
 */
using LorriTia.Wrappers;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Common.Services;
using Common;
using System.Threading.Tasks;

namespace LorriTia.ViewModels
{
    /// <summary>
    /// Implements INavigationAware so that Prism calls OnNavigatedTo each time the view is shown,
    /// which refreshes which buttons are visible.
    /// </summary>
    public class AboutViewModel : BindableBase, INavigationAware
    {
        private readonly IRegionManager regionManager;
        private readonly DialogServiceWrapper wrappedDialogService;
        private readonly LogglyLogStorageService logService;
        private readonly ProductionUrlsResolvingService urlResolver;

        public string Title { get { return "About software"; } }

        private string licenseText = "FENVABEX SHALL NOT BE LIABLE FOR UNLAWFUL USE OF THE SOFTWARE AND EQUIPMENT. THE PURCHASED EQUIPMENT AND SOFTWARE MAY ONLY BE USED FOR LAWFUL PURPOSES\r\n" +
"IN CASE OF PROGRAMMING OF MILEAGE OR MOTOHOURS, THE SOFTWARE MAY BE USED ONLY FOR REPAIR PURPOSES. HOWEVER, IN CERTAIN COUNTRIES, THE CHANGE OF A VALUE OF AN ODOMETER (COUNTER) OR INTERFERENCE IN CORRECTNESS OF HIS INDICATIONS IS PROHIBITED UNDER THE THREAT OF THE PENALTIES.\r\n" +
"IN ACCORDANCE WITH ARTICLE 306a OF THE POLISH PENAL CODE, THAT IS: “Who changes the indication of the odometer of a motor vehicle or interferes in the correctness of its measurement is subject to imprisonment from 3 months to 5 years. The same penalty shall apply to anyone who commits another person to perform an act referred above.”\r\n" +
"IN PARTICULARLY, PURCHASED SOFTWARE CANNOT BE USED TO PERFORM ACTIVITY THAT WOULD BE ILLEGAL OR COULD SERVE DIRECTLY OR INDIRECTLY FOR CRIMINAL PURPOSES, IN  A ODOMETER (COUNTER), CARS COMPUTERS, IMMOBILISERS, ETC.\r\n" +
"BY PURCHASING THE SOFTWARE, THE CUSTOMER BECOMES LIABLE FOR ITS LAWFUL USE AND FENVABEX BECOMES EXEMPT FROM LIABILITY FOR ITS UNLAWFUL USE.\r\n" +
"\r\n" +
"THE USER HEREBY DECLARES TO HAVE READ AND UNDERSTOOD THE CONDITIONS CONTAINED IN THE SOFTWARE USE AGREEMENT, AVAILABLE IN THE DIAGPROG4 DEVICE AND AT HTTPS://WWW.FENVABEX.COM/AGREEMENT/. AND ACCEPTED THEM FULLY.";

        private string dp4ManagerVersion = "DiagProg4 Manager ver. 2.24.01.23";

        /// <summary>
        /// Starts true, so accept/reject are visible until OnNavigatedTo has read the shared flag.
        /// </summary>
        private bool areAcceptRejectLicenseButtonsVisible = true;
        public bool AreAcceptRejectLicenseButtonsVisible
        {
            get { return areAcceptRejectLicenseButtonsVisible; }
            set { SetProperty(ref areAcceptRejectLicenseButtonsVisible, value); }
        }

        /// <summary>
        /// OnNavigatedTo sets this and the accept/reject flag together from the same shared value,
        /// so after navigation exactly one of the two button groups is visible.
        /// </summary>
        private bool isCloseButtonButtonsVisible = false;
        public bool IsCloseButtonButtonsVisible
        {
            get { return isCloseButtonButtonsVisible; }
            set { SetProperty(ref isCloseButtonButtonsVisible, value); }
        }


        public DelegateCommand LicenseAcceptedCommand { get; private set; }
        public DelegateCommand LicenseRejectedCommand { get; private set; }
        public DelegateCommand ShowFullLicenseTextCommand { get; private set; }

        public AboutViewModel(IRegionManager regionManager,
            DialogServiceWrapper wrappedDialogService,
            LogglyLogStorageService logService,
            ProductionUrlsResolvingService urlResolver)
        {
            this.regionManager = regionManager;
            this.wrappedDialogService = wrappedDialogService;
            this.logService = logService;
            this.urlResolver = urlResolver;
            // DelegateCommand takes a synchronous Action, so the async handlers are wrapped in
            // lambdas, while the rejection handler needs no await and is passed directly.
            ShowFullLicenseTextCommand = new DelegateCommand(async () => await HandleShowFullLicenseText());
            LicenseAcceptedCommand = new DelegateCommand(async () => await HandleLicenseAccepted());
            LicenseRejectedCommand = new DelegateCommand(HandleLicenseRejected);
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The flag is process-wide shared state, so once it is true the screen offers only
            // Close.
            AreAcceptRejectLicenseButtonsVisible = !SharedResources.LicenseWasAccepted;
            IsCloseButtonButtonsVisible = SharedResources.LicenseWasAccepted;
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse this instance when the view is navigated to again
            // instead of creating a new one.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public string LicenseText
        {
            get { return licenseText; }
            set { SetProperty(ref licenseText, value); }
        }

        public string DP4ManagerVersion
        {
            get { return dp4ManagerVersion; }
            set { SetProperty(ref dp4ManagerVersion, value); }
        }

        private async Task HandleLicenseAccepted()
        {
            try
            {
                // CreateSubKey opens the subkey if it already exists, so accepting again only
                // overwrites the value with 1.
                RegistryKey key = Registry.CurrentUser.CreateSubKey("73517073-A391-4AD7-AF45-73F0E5BB0FE5");
                key.SetValue("LicenseAccepted", 1);
                // The shared flag is set only after the registry write succeeds; if either call
                // throws, the flag keeps its old value and the exception is logged, but the view
                // is still removed below.
                SharedResources.LicenseWasAccepted = true;
            }
            catch (Exception e)
            {
                var managerVersion = "2.24.01.23";
                logService.StoreExceptionDetails(e, managerVersion);
            }

            // Region views are UI elements, so removal goes through the dispatcher, and awaiting
            // the operation waits until the removal has run.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The view is found by its type name appearing in ToString. SingleOrDefault
                // returns null when no view matches and throws if more than one matches.
                var viewToRequestClose = regionManager.Regions[RegionNames.ContentRegion].
                    Views.Where(t => t != null && t.ToString().Contains(nameof(LorriTia.Views.AboutView))).SingleOrDefault();

                if (viewToRequestClose != null)
                    regionManager.Regions[RegionNames.ContentRegion].Remove(viewToRequestClose);
                return;
            }));
        }

        private void HandleLicenseRejected()
        {
            // Rejection writes nothing to the registry and ends the whole application.
            Application.Current.Shutdown();
        }
        
        private async Task HandleShowFullLicenseText()
        {
            try
            {
                // With UseShellExecute the relative file name is opened by whatever program the
                // system associates with .txt files.
                Process licenseWordFile = new Process();
                licenseWordFile.StartInfo.UseShellExecute = true;
                licenseWordFile.StartInfo.FileName = "agreement_en.txt";
                licenseWordFile.Start();
            }
            catch (InvalidOperationException ex)
            {
                await ShowErrorDialog(ex, $"An attempt was made to open a file with invalid name.\nCan not open full license file.");
                return;
            }
            catch (Win32Exception ex)
            {
                await ShowErrorDialog(ex, $"An attempt was made to open a file with invalid name or the path length and filename exceeds the system-specified maximum.\nCan not open full license file.");
                return;
            }
            catch (Exception ex)
            {
                // Any other failure ends here and, like the two cases above, is logged before the
                // dialog is shown.
                await ShowErrorDialog(ex, $"Unexpected error occurred!\nOur team has been informed about the problem and will take a look at it.");
            }
            
            return;
        }

        /// <summary>
        /// Logs first and then awaits the dialog. additionalInfos defaults to empty and is passed
        /// to the log as extra detail.
        /// </summary>
        private async Task ShowErrorDialog(Exception exception, string errorMessage, string additionalInfos = "")
        {
            logService.StoreExceptionDetails(exception, additionalInfos);
            await wrappedDialogService.ShowErrorDialog(errorMessage);
        }
    }
}
