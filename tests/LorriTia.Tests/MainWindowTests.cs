/*
 * Checks MainWindowViewModel's hover hints, its navigation buttons and navigation events,
 * disconnect, and the registration screen's country list. Navigation requests go to
 * RecordingRegionManager, which checks the region name and keeps the view names in call order, so
 * each test compares that list with what its commands or published events should have asked for.
 * The constructor resets the static device and marks it initialized before building the view
 * model, so every test starts with a connected device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Events;
using Common.Services;
using LorriTia.ViewModels;
using LorriTia.Wrappers;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Xunit;

namespace LorriTia.Tests
{
    /// <summary>
    /// The main window's commands and events, with an initialized device and a region manager that records
    /// where ContentRegion is sent. No path here reaches a dialog or the dispatcher.
    /// </summary>
    public class MainWindowTests
    {
        private readonly RecordingRegionManager regionManager = new();
        /// <summary>
        /// Given to the view model, so an event a test publishes here reaches the view model's
        /// subscriptions.
        /// </summary>
        private readonly EventAggregator eventAggregator = new();
        private readonly MainWindowViewModel viewModel;

        public MainWindowTests()
        {
            Diagprog4Device.InitializePlatformDiagprog4Device();
            Diagprog4Device.IsInitialized = true;
            viewModel = new MainWindowViewModel(regionManager, eventAggregator, null, new DialogServiceWrapper(null),
                                                new LogglyLogStorageService(null), new ProductionUrlsResolvingService());
        }

        [Fact]
        public void EveryHoverShowsItsHintAndLeavingRestoresTheNormalButton()
        {
            // Each row pairs a button's enter and leave commands with a getter for its image;
            // Connect and Disconnect have no image, so their getter gives null and only their hint
            // is checked.
            var buttons = new (DelegateCommand Enter, DelegateCommand Leave, Func<string> Image)[]
            {
                (viewModel.UpdateButtonMouseEnterCommand, viewModel.UpdateButtonMouseLeaveCommand, () => viewModel.UpdateButtonImageSource),
                (viewModel.DownloadDataFilesButtonMouseEnterCommand, viewModel.DownloadDataFilesButtonMouseLeaveCommand, () => viewModel.DownloadDataFilesButtonImageSource),
                (viewModel.SendAllDataButtonMouseEnterCommand, viewModel.SendAllDataButtonMouseLeaveCommand, () => viewModel.SendAllDataFilesButtonImageSource),
                (viewModel.MemoryDataButtonMouseEnterCommand, viewModel.MemoryDataButtonMouseLeaveCommand, () => viewModel.MemoryDataButtonImageSource),
                (viewModel.RegisterDeviceButtonMouseEnterCommand, viewModel.RegisterDeviceButtonMouseLeaveCommand, () => viewModel.RegisterDeviceButtonImageSource),
                (viewModel.DeviceDetailsButtonMouseEnterCommand, viewModel.DeviceDetailsButtonMouseLeaveCommand, () => viewModel.DeviceDetailsButtonImageSource),
                (viewModel.SoftwareInfoButtonMouseEnterCommand, viewModel.SoftwareInfoButtonMouseLeaveCommand, () => viewModel.SoftwareInfoButtonImageSource),
                (viewModel.ConnectButtonMouseEnterCommand, viewModel.ConnectButtonMouseLeaveCommand, () => null),
                (viewModel.DisconnectButtonMouseEnterCommand, viewModel.DisconnectButtonMouseLeaveCommand, () => null),
            };
            // HashSet.Add returns false for a hint already seen, so two buttons sharing one hint
            // fail the test.
            var hints = new HashSet<string>();

            foreach (var (enter, leave, image) in buttons)
            {
                // Read before hovering, so the leave check can demand this exact image back.
                string normalImage = image();

                enter.Execute(null);
                Assert.True(hints.Add(viewModel.DescriptionLabelContent));
                // A null normal image skips the check that hovering swaps the image.
                Assert.True(normalImage == null || image() != normalImage);

                leave.Execute(null);
                Assert.Equal(string.Empty, viewModel.DescriptionLabelContent);
                Assert.Equal(normalImage, image());
            }

            // Uniqueness alone would let one null or empty hint through, so this rules that out as
            // well.
            Assert.DoesNotContain(hints, string.IsNullOrEmpty);
        }

        [Fact]
        public void EachButtonOfAConnectedDeviceOpensItsView()
        {
            viewModel.DownloadUpdateButtonClickedCommand.Execute(null);
            viewModel.FilesSynchronizationButtonClickedCommand.Execute(null);
            viewModel.SendSupportDataButtonClickedCommand.Execute(null);
            viewModel.ShowDeviceInformationsButtonClickedCommand.Execute(null);
            viewModel.ShowSoftwareInformationsButtonClickedCommand.Execute(null);
            viewModel.RegisterDeviceButtonClickedCommand.Execute(null);

            // Navigations keeps call order, so the expected names must follow the order of the
            // commands above.
            Assert.Equal(new[] { "DownloadUpdateView", "FileSynchronizationView", "SupportDataSendingView", "DeviceInformationsView", "AboutView", "RegistrationView" },
                         regionManager.Navigations);
        }

        [Fact]
        public void NavigationEventsAfterInitializationOpenTheirViews()
        {
            eventAggregator.GetEvent<NavigateToDeviceUpdateViewEvent>().Publish();
            eventAggregator.GetEvent<NavigateToFileSynchronizationViewEvent>().Publish();
            eventAggregator.GetEvent<NavigateToSendSupportDataViewEvent>().Publish();
            eventAggregator.GetEvent<NavigateToRegistrationViewEvent>().Publish();
            eventAggregator.GetEvent<NavigateToDeviceInformationsViewEvent>().Publish();

            // The event stub runs subscribers on the publishing thread, so the list is complete as
            // soon as each Publish returns.
            Assert.Equal(new[] { "DownloadUpdateView", "FileSynchronizationView", "SupportDataSendingView", "RegistrationView", "DeviceInformationsView" },
                         regionManager.Navigations);
        }

        [Fact]
        public void DisconnectForgetsTheDeviceAndOffersConnectAgain()
        {
            // Set to the opposite of the expected end state, so each assertion shows a change the
            // command made.
            viewModel.IsConnectButtonVisible = false;
            viewModel.IsDeviceSerialNumberLabelVisible = true;

            viewModel.DisconnectButtonClickedCommand.Execute(null);

            Assert.False(Diagprog4Device.IsInitialized);
            Assert.False(viewModel.IsDeviceSerialNumberLabelVisible);
            Assert.True(viewModel.IsConnectButtonVisible);
        }

        [Fact]
        public void RegistrationScreenOfAnUnregisteredDeviceListsTheCountriesSorted()
        {
            // Only OnNavigatedTo is called, with no parameters, on a device the constructor's
            // reset left unregistered.
            var registration = new RegistrationViewModel(regionManager, null, null);

            registration.OnNavigatedTo(new NavigationContext(null));

            Assert.Contains("Ghana", registration.Countries);
            Assert.Contains("Poland", registration.Countries);
            // Comparing with OrderBy checks that the list is already in ascending default string
            // order.
            Assert.Equal(registration.Countries.OrderBy(country => country), registration.Countries);
        }

        private class RecordingRegionManager : IRegionManager
        {
            public List<string> Navigations { get; } = new();

            /// <summary>
            /// Throws, so any test path that reaches Regions fails the test visibly.
            /// </summary>
            public IRegionCollection Regions => throw new InvalidOperationException("No test closes a view.");

            public void RequestNavigate(string regionName, string source) => RequestNavigate(regionName, source, null);

            public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters)
            {
                // A request for any region but ContentRegion fails the test inside the command
                // that made it.
                Assert.Equal(RegionNames.ContentRegion, regionName);
                Navigations.Add(source);
            }
        }
    }
}
