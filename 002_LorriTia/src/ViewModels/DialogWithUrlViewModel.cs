/*
 * Backs a dialog that shows a message, a hyperlink and a confirm button. The dialog service calls
 * OnDialogOpened, which fills the four text properties from parameters keyed "message",
 * "navigationUrl", "hyperlinkText" and "confirmationButtonText".
 * DialogServiceWrapper.ShowApplicationUpdateAvailableDialog supplies those keys. Confirm closes
 * the dialog with OK. Following the link opens the URL outside the application and then shuts the
 * application down.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Diagnostics;
using System.Windows;

namespace LorriTia.ViewModels
{
    public class DialogWithUrlViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// The title is always empty, whatever parameters are passed.
        /// </summary>
        public string Title => string.Empty; 
        public event Action<IDialogResult> RequestClose;

        public DelegateCommand ConfirmCommand { get; private set; }
        public DelegateCommand NavigationToURLCommand { get; private set; } 

        private string message = string.Empty;
        private string navigationUrl = string.Empty;
        private string hyperlinkText = string.Empty;
        private string confirmationButtonText = string.Empty;
        /// <summary>
        /// OnDialogOpened does not replace this default, so it stays as set here unless something
        /// assigns the property.
        /// </summary>
        private string exclamationRedImageSource = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAAXNSR0IArs4c6QAAASNJREFUWEft108rxEEcx/HXbrK7R3JR/txxI3FycHBRiuLiEXgIIkU8BI9AKbVHB9qLE3KknLfWbg6sHDiQ1U5OOM1hNvrNfXq/v5/vTDPfXIs81rGGfmlWA/vYy7XYwE4a7g/KZlugnrDy7waNtkCrQ9UHbCYQnUBd0ai5EGPFmXFPUZ2MFqgpGTQfoJcqJjUzgSyBLIG0CdwpGfi6hlcqJlJfwwfd+iyEqq+dGPOcNoE3eQVL4SWrOjbkJa1Am9ZrQVO3V2VFH+kFZs24V3DjNAqePcd/O4F3OQeGQ+9XVXVF/uyi/wNbRmwbDQLrbu26iTqI0QIrphwZDNBFNWXnaQWu9Fg2HaCHLkx5TCsQRftlU3QL/pVAx0ezjg+nHR3PPwGfpIqvTgauRAAAAABJRU5ErkJggg==";
        public DialogWithUrlViewModel()
        {
            ConfirmCommand = new DelegateCommand(HandleConfirm);
            NavigationToURLCommand = new DelegateCommand(HandleNavigationToURL);
        }


        public string Message
        {
            get { return message; }
            set { SetProperty(ref message, value); }
        }

        public string NavigationUrl
        {
            get { return navigationUrl; }
            set { SetProperty(ref navigationUrl, value); }
        }

        public string HyperlinkText
        {
            get { return hyperlinkText; }
            set { SetProperty(ref hyperlinkText, value); }
        }

        public string ConfirmationButtonText
        {
            get { return confirmationButtonText; }
            set { SetProperty(ref confirmationButtonText, value); }
        }

        public string ExclamationRedImageSource
        {
            get { return exclamationRedImageSource; }
            set { SetProperty(ref exclamationRedImageSource, value); }
        }

        /// <summary>
        /// Closing is always allowed, whichever way the dialog is closed.
        /// </summary>
        public bool CanCloseDialog() { return true; }

        public void OnDialogClosed()
        {

        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Message = parameters.GetValue<string>("message");
            NavigationUrl = parameters.GetValue<string>("navigationUrl");
            HyperlinkText = parameters.GetValue<string>("hyperlinkText");
            ConfirmationButtonText = parameters.GetValue<string>("confirmationButtonText");
        }

        private void HandleConfirm()
        {
            // The dialog service subscribes to RequestClose while the dialog is shown, and raising
            // it with OK closes the dialog.
            RequestClose.Invoke(new DialogResult(ButtonResult.OK));
        }

        private void HandleNavigationToURL()
        {            
            // UseShellExecute lets the operating system shell open the URL with its registered
            // handler, which a plain process start of a URL cannot do.
            var processStartInfo = new ProcessStartInfo()
            {
                UseShellExecute = true,
                FileName = NavigationUrl
            };
            new Process() { StartInfo = processStartInfo }.Start();

            // The application exits right after launching the link, without raising RequestClose.
            Application.Current.Shutdown();
        } 
    }
}
