// Stand-in for the dialog service of the Prism.Wpf package (not served here): shows the registered dialog
// view with its view model in a modal window titled by IDialogAware.Title; RequestClose closes it and the
// result reaches the callback.
using System;
using System.Windows;
using Prism.DryIoc;

namespace Prism.Services.Dialogs
{
    public class DialogService : IDialogService
    {
        private readonly ContainerExtension container;

        internal DialogService(ContainerExtension container)
        {
            this.container = container;
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            (var viewType, var viewModelType) = container.DialogViews[name];
            var view = (FrameworkElement)container.Resolve(viewType);
            var viewModel = (IDialogAware)container.Resolve(viewModelType);
            view.DataContext = viewModel;

            var window = new Window
            {
                Content = view,
                Title = viewModel.Title,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            if (Application.Current?.MainWindow is Window owner && owner.IsVisible)
            {
                window.Owner = owner;
            }

            IDialogResult result = null;
            viewModel.RequestClose += dialogResult =>
            {
                result = dialogResult;
                window.Close();
            };
            window.Closing += (sender, e) => e.Cancel = !viewModel.CanCloseDialog();
            window.Closed += (sender, e) => viewModel.OnDialogClosed();

            viewModel.OnDialogOpened(parameters);
            window.ShowDialog();

            callback?.Invoke(result ?? new DialogResult(ButtonResult.None));
        }
    }
}
