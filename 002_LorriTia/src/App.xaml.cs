using Common.Services;
using Common.Wrappers;
using LorriTia.Services;
using LorriTia.Views;
using LorriTia.Wrappers;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Contrib.WaitAndRetry;
using Polly.Extensions.Http;
using Prism.DryIoc;
using Prism.Ioc;
using System;
using System.Net.Http;
using System.Windows;


namespace LorriTia
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Resolving through the container lets DryIoc inject the main window's dependencies.
        /// </summary>
        protected override Window CreateShell()
        {
            return Container.Resolve<MainWindowView>();
        }

        /// <summary>
        /// Merges Styles.xaml into the passed application's resources so its styles apply app-wide.
        /// </summary>
        private void SetStylesDictionary(Application Current)
        {
            var resource = new ResourceDictionary
            {
                Source = new Uri("/LorriTia;component/Styles.xaml", UriKind.Relative)
            };

            Current.Resources.MergedDictionaries.Add(resource);
        }
    }

}
