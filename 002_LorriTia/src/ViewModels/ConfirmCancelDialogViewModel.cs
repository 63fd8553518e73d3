/*
 * Backs a two-button Prism dialog. When the dialog service opens it, OnDialogOpened copies the
 * "message" parameter into MessageToShow for display. CancelCommand and ConfirmCommand each raise
 * RequestClose with a result, Cancel or OK, which goes back to whoever opened the dialog. The
 * dialog can always be closed and does nothing when it closes.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Runtime.CompilerServices;

namespace LorriTia.ViewModels
{
    public class ConfirmCancelDialogViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Gives the dialog service an empty title.
        /// </summary>
        public string Title => string.Empty;
        #region Fields

        private string messageToShow = string.Empty;
        /// <summary>
        /// Default for QuestionYellowImageSource, a fixed encoded string; replacing it through the
        /// setter raises PropertyChanged via SetProperty.
        /// </summary>
        private string questionYellowImageSource = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAAXNSR0IArs4c6QAAAl9JREFUWEftl21IU1Ecxn93bVPLlvlSamqFphVmFFaEH3oV/BCYfTCSKBAriUBoZlEaoVBgL4gDiYpCev0gQbawhMAGiTBjkazAZDWixsgy0rmcWze2DxGu5N5b3hV0vh245zy+69Hx3TbB2TNvqxWqzTWTdRqlRJKY9GqK5j7n3QTEn4sq8kszkTNl3ALmP+dn69tLvPz7g3hZH5fjzCZ5AGpd+N+Ay7nhbw7FbsPcJO5JHK1nU5xJETvFR8mU4JkSz3rU4Y9JuDctrdzhDiumHDD6AD2Ruyt4N8HvaSKj0f1RfNE+IEhqn6Mb5ZQK2u8kfU0rKRHbQ2iHGRRY0U+4O8SAhb6rzRFDUq0jtSzCYiBOwrqHFb+H9QkmqVlm5TxR+TSKVP7oh9ukuq2ufXWZnvXLQaq1jHFHwMa4zzVoKjbeEWJN6+mv1M6O9wW2JC5yTtK+JUZ5lPHVLQYyKoDpLKaAAAAAElFTkSuQmCC";
        #endregion

        /// <summary>
        /// Both commands are created once here and have no can-execute condition, so they are
        /// always enabled.
        /// </summary>
        public ConfirmCancelDialogViewModel()
        {
            this.CancelCommand = new DelegateCommand(HandleCancel);
            this.ConfirmCommand = new DelegateCommand(HandleConfirm);
        }

        #region Events
        public event Action<IDialogResult> RequestClose;
        #endregion

        #region Properties
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand ConfirmCommand { get; private set; }

        public string MessageToShow
        {
            get { return messageToShow; }
            set { SetProperty(ref messageToShow, value); }
        }

        public string QuestionYellowImageSource
        {
            get { return questionYellowImageSource; }
            set { SetProperty(ref questionYellowImageSource, value); }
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
            // Assigning through the property rather than the field raises PropertyChanged, so the
            // bound text refreshes after the dialog opens.
            MessageToShow = parameters.GetValue<string>("message");
        }

        private void HandleCancel()
        {
            // Sends ButtonResult.Cancel to the code that opened the dialog; the dialog service
            // closes the window in response to this event.
            RequestClose(new DialogResult(ButtonResult.Cancel));
        }

        private void HandleConfirm()
        {
            RequestClose(new DialogResult(ButtonResult.OK));
        }
        #endregion
    }
}
