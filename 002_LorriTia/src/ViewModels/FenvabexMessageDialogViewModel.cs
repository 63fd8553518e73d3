/*
 * Backs a message dialog: the dialog service opens it with a message parameter, OnDialogOpened
 * copies that into the bound Message text, and the confirm command closes it.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace LorriTia.ViewModels
{
    public class FenvabexMessageDialogViewModel : BindableBase, IDialogAware
    {
        public string Title => "New message from Fenvabex";
        private string message = string.Empty;

        public event Action<IDialogResult> RequestClose;

        public FenvabexMessageDialogViewModel()
        {
            ConfirmCommand = new DelegateCommand(HandleConfirm);
        }

        public DelegateCommand ConfirmCommand { get; private set; }

        public string Message
        {
            get { return message; }
            set { SetProperty(ref message, value); }
        }

        /// <summary>
        /// Image data that the view reads through InfoBlueImageSource. Setting the property raises
        /// change notification like Message.
        /// </summary>
        private string infoBlueImageSource = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAAXNSR0IArs4c6QAAARdJREFUWEdjbGj4z6QZw1DFxMSQ9f8/gyQDHQAjI8Pzf/8Ypl1fwtDGuPLO/xpGRoZmOtiLYcX//wy1jKvv/X9GL5+juwAUEoyr7v7/PxC+h9k5xB0ACztG8sOQ7BC4ee4mQ29WLwPDfwaGwimFDJqmmmS5gmwHdKd3M5zecxpsqaG9IUPlvEr6OmBF3wqGdVPXgS31T/dniC6Lpq8D/v39x3B442GwpTb+NgzMzMz0dQBZtmHRRHYaGHAH3L10l6EnqwfsjvLZ5QwKmgpkuYnsELhx5gZDXXgd2NK2dW0MKvoqow4YDYHREBgNgdEQGA0B+oYAqEHy68cvsKVsnGwMTExM9HUAWbYNygbJgHfNBrxzOtDdcwDB5/6Bgmb1pAAAAABJRU5ErkJggg==";

        public string InfoBlueImageSource 
        {
            get { return infoBlueImageSource; }
            set { SetProperty(ref infoBlueImageSource, value); }
        }

        /// <summary>
        /// Closing is never blocked.
        /// </summary>
        public bool CanCloseDialog() => true;

        public void OnDialogClosed() { }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Reads the text stored under the message key, which callers pass when they open the
            // dialog.
            Message = parameters.GetValue<string>("message");
        }

        private void HandleConfirm()
        {
            // Closes through RequestClose with ButtonResult.OK, the only result this view model
            // produces.
            RequestClose.Invoke(new DialogResult(ButtonResult.OK));
        }
    }
}
