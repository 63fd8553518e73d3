/*
 * Backs the error dialog: the dialog service opens it with an errorMessage parameter,
 * OnDialogOpened copies that into the bound ErrorMessage text, and the single command closes it.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace LorriTia.ViewModels
{
    public class ErrorDialogViewModel : BindableBase, IDialogAware
    {
        public string Title => "Error";
        private string errorMessage = string.Empty;

        public event Action<IDialogResult> RequestClose;

        public ErrorDialogViewModel()
        {
            CancelCommand = new DelegateCommand(HandleCancel);
        }

        public DelegateCommand CancelCommand { get; private set; }

        public string ErrorMessage
        {
            get { return errorMessage; }
            set { SetProperty(ref errorMessage, value); }
        }

        /// <summary>
        /// Image data that the view reads through ExclamationRedImageSource. Setting the property
        /// raises change notification like the other properties.
        /// </summary>
        private string exclamationRedImageSource = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAAXNSR0IArs4c6QAAASNJREFUWEft108rxEEcx/HXbrK7R3JR/txxI3FycHBRiuLiEXgIIkU8BI9AKbVHB9qLE3KknLfWbg6sHDiQ1U5OOM1hNvrNfXq/v5/vTDPfXIs81rGGfmlWA/vYy7XYwE4a7g/KZlugnrDy7waNtkCrQ9UHbCYQnUBd0ai5EGPFmXFPUZ2MFqgpGTQfoJcqJjUzgSyBLIG0CdwpGfi6hlcqJlJfwwfd+iyEqq+dGPOcNoE3eQVL4SWrOjbkJa1Am9ZrQVO3V2VFH+kFZs24V3DjNAqePcd/O4F3OQeGQ+9XVXVF/uyi/wNbRmwbDQLrbu26iTqI0QIrphwZDNBFNWXnaQWu9Fg2HaCHLkx5TCsQRftlU3QL/pVAx0ezjg+nHR3PPwGfpIqvTgauRAAAAABJRU5ErkJggg==";

        public string ExclamationRedImageSource 
        { 
            get { return exclamationRedImageSource; }
            set { SetProperty(ref exclamationRedImageSource, value); }
        }

        /// <summary>
        /// Closing is never blocked.
        /// </summary>
        public bool CanCloseDialog() => true;

        public void OnDialogClosed() { }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Reads the text stored under the errorMessage key, which callers pass when they open
            // the dialog.
            ErrorMessage = parameters.GetValue<string>("errorMessage");
        }

        private void HandleCancel()
        {
            // Closes through RequestClose with ButtonResult.OK even though the command is named
            // Cancel, so the caller receives OK from this button.
            RequestClose.Invoke(new DialogResult(ButtonResult.OK));
        }
    }
}
