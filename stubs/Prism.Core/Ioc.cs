// Stand-in for the plain types of Prism.Ioc of the Prism.Core package (not served here); the container
// behind them is in the Prism.Wpf stand-in.
namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void RegisterSingleton<T>();

        void RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        void RegisterInstance<T>(T instance);

        /// <summary>Registers a region view under a name, with the view model that becomes its DataContext.</summary>
        void RegisterForNavigation<TView, TViewModel>(string name);

        /// <summary>Registers a dialog view under a name, with its IDialogAware view model.</summary>
        void RegisterDialog<TView, TViewModel>(string name);
    }

    public interface IContainerProvider
    {
        T Resolve<T>();
    }
}
