// Stand-in for the plain types of Prism.Regions of the Prism.Core package (not served here); the region
// manager itself is in the Prism.Wpf stand-in.
using System.Collections.Generic;
using Prism.Common;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        void RequestNavigate(string regionName, string source);

        void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters);
    }

    public interface IRegionCollection
    {
        IRegion this[string regionName] { get; }
    }

    public interface IRegion
    {
        IEnumerable<object> Views { get; }

        void Remove(object view);
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public class NavigationContext
    {
        /// <summary>
        /// Unlike Prism, whose NavigationContext is built from a navigation service, a URI and
        /// parameters, this stub takes and keeps only the parameters.
        /// </summary>
        public NavigationContext(NavigationParameters parameters)
        {
            Parameters = parameters ?? new NavigationParameters();
        }

        public NavigationParameters Parameters { get; }
    }

    public class NavigationParameters : ParametersBase
    {
    }
}
