// Stand-in for Prism.DryIoc.PrismApplication of the Prism.DryIoc package (not served here): registers the
// region manager, the event aggregator and the dialog service, then the program's types, then shows the
// shell.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism.DryIoc
{
    public abstract class PrismApplication : Application
    {
        private readonly ContainerExtension container = new();

        public IContainerProvider Container => container;

        protected abstract Window CreateShell();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            container.RegisterInstance<IEventAggregator>(new EventAggregator());
            container.RegisterInstance<IRegionManager>(new RegionManager(container));
            container.RegisterInstance<IDialogService>(new DialogService(container));
            RegisterTypes(container);

            MainWindow = CreateShell();
            OnInitialized();
        }

        protected virtual void OnInitialized()
        {
            MainWindow?.Show();
        }
    }
}
