/*
 * Sets up the application at startup: it merges the shared styles, fills the DryIoc container, and
 * shows the licence screen when the licence has not been accepted. Prism calls these overrides in
 * its own order. RegisterTypes fills the container, CreateShell resolves the main window, and
 * OnInitialized runs after that. The view and dialog names registered here are the strings that
 * navigation requests and DialogServiceWrapper pass back. Every service resolves the one
 * IHttpClientFactory built here, which is configured with a time-out and retries.
 */
using Common;
using Common.Services;
using LorriTia.Services;
using LorriTia.Services.DeviceInitialization;
using LorriTia.Services.DeviceUpdate;
using LorriTia.Services.FileSynchronization;
using LorriTia.ViewModels;
using LorriTia.Views;
using LorriTia.Wrappers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Polly;
using Polly.Contrib.WaitAndRetry;
using Polly.Extensions.Http;
using Prism.DryIoc;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.Net.Http;
using System.Windows;


namespace LorriTia
{
    public partial class App : PrismApplication
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The styles are merged before base.OnStartup, which in Prism builds the container and
            // the shell, so windows and views created there can find the style resources.
            SetStylesDictionary(Current);
            base.OnStartup(e);
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The factory comes from a separate ServiceCollection and is handed to DryIoc as a
            // ready instance.
            containerRegistry.RegisterInstance(CreateHttpClientFactory());
            containerRegistry.RegisterSingleton<DialogServiceWrapper>();
            containerRegistry.RegisterSingleton<LogglyLogStorageService>();
            containerRegistry.RegisterSingleton<ProductionUrlsResolvingService>();
            containerRegistry.RegisterSingleton<CheckDiskService>();
            containerRegistry.RegisterSingleton<DiagProg4RepairService>();
            containerRegistry.RegisterSingleton<DeviceUpdateService>();
            // DeviceUpdateService is registered both under its own type and under
            // IDeviceUpdateService, so it can be resolved by either.
            containerRegistry.RegisterSingleton<IDeviceUpdateService, DeviceUpdateService>();
            containerRegistry.RegisterSingleton<IFileSynchronizationService, FileSynchronizationService>();
            containerRegistry.RegisterSingleton<IDeviceInitializationService, DeviceInitializationService>();

            // Each navigation name must equal the string passed to RequestNavigate, as "AboutView"
            // is in OnInitialized.
            containerRegistry.RegisterForNavigation<DeviceInitializationView, DeviceInitializationViewModel>("DeviceInitializationView");
            containerRegistry.RegisterForNavigation<DownloadUpdateView, DownloadUpdateViewModel>("DownloadUpdateView");
            containerRegistry.RegisterForNavigation<FileSynchronizationView, FileSynchronizationViewModel>("FileSynchronizationView");
            containerRegistry.RegisterForNavigation<SupportDataSendingView, SupportDataSendingViewModel>("SupportDataSendingView");
            containerRegistry.RegisterForNavigation<RegistrationView, RegistrationViewModel>("RegistrationView");
            containerRegistry.RegisterForNavigation<DeviceInformationsView, DeviceInformationsViewModel>("DeviceInformationsView");
            containerRegistry.RegisterForNavigation<AboutView, AboutViewModel>("AboutView");

            // These dialog names must equal the names DialogServiceWrapper passes to ShowDialog.
            containerRegistry.RegisterDialog<ErrorDialogView, ErrorDialogViewModel>("ErrorDialogView");
            containerRegistry.RegisterDialog<ConfirmDialogView, ConfirmDialogViewModel>("ConfirmDialogView");
            containerRegistry.RegisterDialog<ConfirmCancelDialogView, ConfirmCancelDialogViewModel>("ConfirmCancelDialogView");
            containerRegistry.RegisterDialog<DialogWithUrlView, DialogWithUrlViewModel>("DialogWithUrlView");
            containerRegistry.RegisterDialog<FenvabexMessageDialogView, FenvabexMessageDialogViewModel>("FenvabexMessageDialogView");
        }

        /// <summary>
        /// Shows the main window, then the licence screen until the licence has been accepted.
        /// </summary>
        protected override void OnInitialized()
        {
            // base.OnInitialized shows the shell, so the content region exists before the
            // navigation below.
            base.OnInitialized();

            using RegistryKey key = Registry.CurrentUser.OpenSubKey("73517073-A391-4AD7-AF45-73F0E5BB0FE5");
            // The key is null when the subkey is missing, and the value counts only as a boxed int
            // equal to 1, so a missing key, a string "1" or a 0 all leave the licence unaccepted.
            SharedResources.LicenseWasAccepted = key?.GetValue("LicenseAccepted") is int accepted && accepted == 1;

            if (!SharedResources.LicenseWasAccepted)
            {
                Container.Resolve<IRegionManager>().RequestNavigate(RegionNames.ContentRegion, "AboutView");
            }
        }

        protected override Window CreateShell()
        {
            // The window is resolved through the container so that its constructor dependencies
            // are injected.
            return Container.Resolve<MainWindowView>();
        }

        private void SetStylesDictionary(Application Current)
        {
            // The pack path points at Styles.xaml compiled into the LorriTia assembly.
            var resource = new ResourceDictionary
            {
                Source = new Uri("/LorriTia;component/Styles.xaml", UriKind.Relative)
            };

            Current.Resources.MergedDictionaries.Add(resource);
        }

        /// <summary>
        /// The named client every service uses: its time-out, and transient HTTP errors retried with
        /// a growing, jittered pause.
        /// </summary>
        private static IHttpClientFactory CreateHttpClientFactory()
        {
            var services = new ServiceCollection();
            // HttpClient.Timeout covers the whole send, including every retry and pause made by
            // the policy handler inside the client.
            services.AddHttpClient(AppConsts.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(AppConsts.RequestsTimeoutInSeconds))
                    .AddPolicyHandler(HttpPolicyExtensions
                        .HandleTransientHttpError()
                        .WaitAndRetryAsync(Backoff.DecorrelatedJitterBackoffV2(TimeSpan.FromSeconds(AppConsts.WaitingTimeBeforeRetryInSeconds), AppConsts.MaximumRetries)));

            return services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        }
    }

}
