// Stand-in for the region manager of the Prism.Wpf package (not served here). A region is a ContentControl
// marked with the attached property RegionName; navigation by view name reuses a view of the region whose
// view model answers IsNavigationTarget true, else makes a new view with its view model.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prism.DryIoc;

namespace Prism.Regions
{
    public class RegionManager : IRegionManager, IRegionCollection
    {
        public static readonly DependencyProperty RegionNameProperty =
            DependencyProperty.RegisterAttached("RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        /// <summary>
        /// Static, so every RegionManager shares one set of regions; in Prism each region manager
        /// keeps its own collection.
        /// </summary>
        private static readonly Dictionary<string, Region> regions = new();

        private readonly ContainerExtension container;

        internal RegionManager(ContainerExtension container)
        {
            this.container = container;
        }

        public IRegionCollection Regions => this;

        public IRegion this[string regionName] => regions[regionName];

        public static string GetRegionName(DependencyObject target) => (string)target.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject target, string regionName) => target.SetValue(RegionNameProperty, regionName);

        public void RequestNavigate(string regionName, string source) => RequestNavigate(regionName, source, null);

        public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters)
        {
            Region region = regions[regionName];
            region.Host.Dispatcher.Invoke(() => region.Navigate(source, new NavigationContext(navigationParameters), container));
        }

        private static void OnRegionNameChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            if (target is ContentControl host && e.NewValue is string name)
            {
                regions[name] = new Region(host);
            }
        }

        private class Region : IRegion
        {
            private readonly List<object> views = new();

            public Region(ContentControl host)
            {
                Host = host;
            }

            public ContentControl Host { get; }

            public IEnumerable<object> Views => views.ToList();

            public void Remove(object view)
            {
                // A view that is not in the region is ignored here; Prism's Region.Remove throws
                // ArgumentException for it.
                views.Remove(view);
                if (Host.Content == view)
                {
                    Host.Content = null;
                }
            }

            public void Navigate(string source, NavigationContext context, ContainerExtension container)
            {
                (var viewType, var viewModelType) = container.NavigationViews[source];

                // Only the view's DataContext is asked, whereas Prism also asks a view that
                // implements INavigationAware itself.
                var view = (FrameworkElement)views.FirstOrDefault(candidate => candidate.GetType() == viewType &&
                    (((FrameworkElement)candidate).DataContext as INavigationAware)?.IsNavigationTarget(context) != false);

                if (view == null)
                {
                    view = (FrameworkElement)container.Resolve(viewType);
                    view.DataContext = container.Resolve(viewModelType);
                    views.Add(view);
                }

                if (Host.Content is FrameworkElement current && current != view)
                {
                    (current.DataContext as INavigationAware)?.OnNavigatedFrom(context);
                }

                Host.Content = view;
                (view.DataContext as INavigationAware)?.OnNavigatedTo(context);
            }
        }
    }
}
