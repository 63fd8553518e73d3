/*
 * Opens the application's Prism dialogs by name from any thread by running each ShowDialog call on
 * the UI dispatcher. The dialog names match the registrations in App.RegisterTypes. The parameter
 * keys match what each dialog's view model reads in OnDialogOpened. Because ShowDialog is modal,
 * each awaited task finishes only once the dialog has closed. Only ShowConfirmCancelDialog passes
 * the user's choice back, and the other methods ignore the result.
 */
using LorriTia.ViewModels;
using Polly;
using Prism.Services.Dialogs;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace LorriTia.Wrappers
{
    public class DialogServiceWrapper
    {
        public delegate void InvokeDelegate();

        private readonly IDialogService dialogService;

        public DialogServiceWrapper(IDialogService dialogService)
        {
            this.dialogService = dialogService;
        }

        public async Task ShowErrorDialog(string errorMessage)
        {
            // Awaiting the dispatcher operation returns once the action has run on the UI thread,
            // which includes the whole time the modal dialog is open.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                dialogService.ShowDialog(
                    "ErrorDialogView",
                    new DialogParameters { { "errorMessage", errorMessage } },
                    result => { });

            }));
        }

        public async Task ShowConfirmDialog(string messageToConfirm)
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                dialogService.ShowDialog(
                   "ConfirmDialogView",
                   new DialogParameters { { "message", messageToConfirm } },
                    result => { });

            }));
        }

        public async Task ShowApplicationUpdateAvailableDialog(string message, string navigationUrl, string hyperlinkText, string confirmationButtonText)
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // These keys are read by DialogWithUrlViewModel.OnDialogOpened, so a renamed key
                // leaves the matching text unset.
                var keyValuePairs = new DialogParameters
                {
                    { "message", message},
                    { "navigationUrl", navigationUrl},
                    { "hyperlinkText", hyperlinkText},
                    { "confirmationButtonText", confirmationButtonText}
                };                

                dialogService.ShowDialog(
                    "DialogWithUrlView",
                    keyValuePairs,
                    result => { });

            }));
        }

        public async Task ShowNewFenvabexMessageDialog(string messageToConfirm)
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                dialogService.ShowDialog(
                    "FenvabexMessageDialogView",
                    new DialogParameters { { "message", messageToConfirm } },
                    result => { });

            }));
        }

        public async Task<ButtonResult> ShowConfirmCancelDialog(string message)
        {
            // None is returned when the close callback never assigns a result.
            ButtonResult dialogResult = ButtonResult.None;

            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {          
                dialogService.ShowDialog(
                    "ConfirmCancelDialogView",
                    new DialogParameters { { "message", message } },
                    confirmCancelViewResult => { dialogResult = confirmCancelViewResult.Result; });

            }));

            return dialogResult;
        }
    }
}
