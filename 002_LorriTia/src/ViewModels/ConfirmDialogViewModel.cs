/*
 * Backs a single-button Prism dialog that only informs the user. OnDialogOpened copies the
 * "message" parameter into Message. ConfirmCommand raises RequestClose with an OK result. With no
 * cancel command, OK is the only result this model reports itself.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Runtime.CompilerServices;

namespace LorriTia.ViewModels
{
    public class ConfirmDialogViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Gives the dialog service an empty title.
        /// </summary>
        public string Title => string.Empty;
        #region Fields

        private string message = string.Empty;
        /// <summary>
        /// Default for InfoBlueImageSource, a fixed encoded string; the setter can replace it and
        /// raises PropertyChanged.
        /// </summary>
        private string infoBlueImageSource = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAAXNSR0IArs4c6QAAARdJREFUWEdjbGj4z6QZw1DFxMSQ9f8/gyQDHQAjI8Pzf/8Ypl1fwtDGuPLO/xpGRoZmOtiLYcX//wy1jKvv/X9GL5+juwAUEoyr7v7/PxC+h9k5xB0ACztG8sOQ7BC4ee4mQ29WLwPDfwaGwimFDJqmmmS5gmwHdKd3M5zecxpsqaG9IUPlvEr6OmBF3wqGdVPXgS31T/dniC6Lpq8D/v39x3B442GwpTb+NgzMzMz0dQBZtmHRRHYaGHAH3L10l6EnqwfsjvLZ5QwKmgpkuYnsELhx5gZDXXgd2NK2dW0MKvoqow4YDYHREBgNgdEQGA0B+oYAqEHy68cvsKVsnGwMTExM9HUAWbYNygbJgHfNBrxzOtDdcwDB5/6Bgmb1pAAAAABJRU5ErkJggg==";
        #endregion

        public ConfirmDialogViewModel()
        {
            this.ConfirmCommand = new DelegateCommand(HandleConfirm);
        }

        #region Events
        public event Action<IDialogResult> RequestClose;
        #endregion

        #region Properties
        public DelegateCommand ConfirmCommand { get; private set; }

        public string Message
        {
            get { return message; }
            set { SetProperty(ref message, value); }
        }

        public string InfoBlueImageSource
        {
            get { return infoBlueImageSource; }
            set { SetProperty(ref infoBlueImageSource, value); }
        }
        #endregion

        #region Methods
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Assigning through the property raises PropertyChanged, so the view shows the text
            // passed by the caller.
            Message = parameters.GetValue<string>("message");
        }

        private void HandleConfirm()
        {
            // The dialog service closes the window when this event is raised.
            RequestClose(new DialogResult(ButtonResult.OK));
        }
        #endregion
    }
}
