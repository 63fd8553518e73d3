/*
 * Guides the user through recovering a device that has stopped communicating. The flow first
 * offers a beta download. If the user declines, it logs the problem, checks that the device drive
 * is removable, runs the disk check and a device update, and then asks for a manual reset. Each
 * dialog and tool is awaited, so the steps run strictly in order. Both the success and the failure
 * outcome are logged. An exception from any step ends the whole flow in a single error dialog.
 */
using Common;
using Common.Exceptions;
using Common.Services;
using LorriTia.Services.DeviceUpdate;
using LorriTia.Wrappers;
using Prism.Services.Dialogs;
using System;
using System.IO;
using System.Threading.Tasks;

namespace LorriTia.Services
{
    public class DiagProg4RepairService
    {
        #region Private fields
        private readonly DialogServiceWrapper dialogService;
        private readonly LogglyLogStorageService logService;
        private readonly CheckDiskService checkDiskService;
        private readonly DeviceUpdateService deviceUpdateService;
        #endregion

        #region Constructor

        public DiagProg4RepairService(DialogServiceWrapper dialogService, LogglyLogStorageService logService, CheckDiskService checkDiskService, DeviceUpdateService deviceUpdateService)
        {
            this.dialogService = dialogService;
            this.logService = logService;
            this.checkDiskService = checkDiskService;
            this.deviceUpdateService = deviceUpdateService;
        }

        #endregion

        #region Services
        public async Task Repair()
        {
            try
            {
                string messageContent = "DiagProg4 Manager was unable to establish valid communication with the device.\nIf this problem occurs repeatedly we suggest to try using new BETA version of DiagProg4 Manager.\n" +
                    "Click [Confirm] to show download link for BETA version or [Cancel] to run repair tool in this version.";

                // OK leads only to the beta download dialog and then returns, with no logging or
                // repair. Any other result falls through to the repair path.
                if (await dialogService.ShowConfirmCancelDialog(messageContent) == ButtonResult.OK)
                {
                    string description = "Click on link to download BETA version of DiagProg4 Manager.\nCurrent version of this application WILL NOT be uninstalled and you will be able to continue using it!";
                    string url = "http://updates.example/diagprog/DP4/beta/DiagProg4_Manager_Beta.exe";
                    string applyButtonText = "Close application and download BETA version";
                    string denyButtonText = "Resign";

                    await dialogService.ShowApplicationUpdateAvailableDialog(description, url, applyButtonText, denyButtonText);

                    return;
                }

                await dialogService.ShowConfirmDialog("DiagProg4 Manager will now try to repair the communication.\nPlease do not close CheckDisk command window!\nIt will be closed automatically!");

                //-----------------Log details-----------------
                string error = "A communication problem was encountered between the app and the device!";
                // This fixed version string is sent with every diagnostic entry of this run, both
                // at the start and for the outcome.
                string managerVersion = "2.24.01.23";

                // The problem is logged before the drive is inspected, so this entry exists even
                // if a later step throws.
                logService.StoreDiagnosticDetails(error, managerVersion);
                //----------------------------------------

                DriveInfo driveInfo = new(Diagprog4Device.DriveLetter);

                // Only a removable drive is treated as the device. Fixed, network or absent drives
                // take the else branch. An invalid drive letter makes the DriveInfo constructor
                // throw, which lands in the catch.
                if (driveInfo != null && driveInfo.DriveType == DriveType.Removable)
                {
                    //Microsoft Chkdsk
                    await checkDiskService.Run(Diagprog4Device.DriveLetter);

                    // Device update
                    await deviceUpdateService.DownloadUpdateToDevice();

                    await dialogService.ShowConfirmDialog("Repairing tool finished it's work.\nIf problem will still occur please try using BETA version.");

                    // The reset instructions go through the error-dialog helper, so an exception
                    // entry with a null exception is stored along with them.
                    await ShowErrorDialog(null, "Please perform manual device reset:\n1. Disconnect DiagProg4 from power supply,\n2. Wait until the screen goes blank,\n3. Plug DiagProg4 again.");

                    //-----------------Log details-----------------
                    error = "Application successfuly repaired DiagProg4 device!";

                    logService.StoreDiagnosticDetails(error, managerVersion);
                    //----------------------------------------
                }
                else
                {
                    await ShowErrorDialog(null, "DiagProg4 Manager was unable to validate SD card.\nAuto-repair can not be procedeed.");

                    //-----------------Log details-----------------
                    error = "Application was unable to repair DiagProg4 device!";

                    logService.StoreDiagnosticDetails(error, managerVersion);
                    //----------------------------------------
                }
            }
            catch (Exception exception)
            {
                // When this catch runs, no repaired or unable-to-repair outcome entry is written;
                // only the exception details are stored.
                await ShowErrorDialog(exception, "DiagProg4 Manager was unable to repair the device.\nIf problem will still occur please try using BETA version.");
            }
        }

        /// <summary>
        /// Exception details are always stored before the dialog is shown. additionalInfos defaults
        /// to empty, and no caller here passes a value for it.
        /// </summary>
        private async Task ShowErrorDialog(Exception exception, string errorMessage, string additionalInfos = "")
        {
            logService.StoreExceptionDetails(exception, additionalInfos);
            await dialogService.ShowErrorDialog(errorMessage);
        }
        #endregion 
    }
}
