/*
 * Runs the Windows chkdsk tool on one drive and waits for it to exit. It then turns the exit code
 * into a readable result and shows it in a confirmation dialog. Run completes only after that
 * dialog is closed.
 */
using LorriTia.Wrappers;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace LorriTia.Services
{
    public class CheckDiskService
    {
        #region Private fields
        private readonly DialogServiceWrapper dialogService;
        #endregion

        #region Constructor
        public CheckDiskService(DialogServiceWrapper dialogService)
        {
            this.dialogService = dialogService;
        }
        #endregion

        #region Service
        public async Task Run(string driveLetter)
        {
            // The /X switch follows the drive letter. UseShellExecute opens the tool in its own
            // console window.
            ProcessStartInfo processStartInfo = new("chkdsk.exe", $"{driveLetter} /X ")
            {
                UseShellExecute = true,
            };

            using Process process = Process.Start(processStartInfo) ?? throw new Exception("Unable to start Check Disk tool!");
            await process.WaitForExitAsync();

            // Exit codes 0 to 3 map to fixed texts. Any other code, such as 5, yields the fallback
            // text with the raw number embedded.
            var message = process.ExitCode switch
            {
                0 => "no errors were found",
                1 => "errors were found and everything was fixed",
                2 => "disk cleanup was performed",
                3 => "tool was unable to perform disk check and potential errors were not fixed",
                _ => $"process finished but exit code was unrecognizable -> {process.ExitCode}"
            };

            string messageContent = $"Microsoft Check Disk tool finished it's work.\nResult: {message}.";

            await dialogService.ShowConfirmDialog(messageContent);
        }
        #endregion
    }
}
