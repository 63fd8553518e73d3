/*
 * Sets up the main window's view model: it keeps the injected services and builds a bindable
 * command for each button click and hover. It also wires event-aggregator events to the same async
 * handlers the buttons use, so a view reached through an event takes the same path as one reached
 * by a click. It then sets the version label, which buttons start visible or enabled, and each
 * button's starting image. Last, it starts a check for an application update without waiting for
 * it.
 */
using Common.Events;
using Common.Services;
using LorriTia.Properties;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System.Net.Http;

namespace LorriTia.ViewModels
{
    public partial class MainWindowViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Set once in the constructor and read by the handler methods; readonly, so a handler
        /// cannot swap a service after construction.
        /// </summary>
        private readonly IRegionManager regionManager;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly Wrappers.DialogServiceWrapper wrappedDialogService;
        private readonly LogglyLogStorageService logService;
        private readonly ProductionUrlsResolvingService urlResolver;

        /// <summary>
        /// Dependency injection supplies these parameters. The event aggregator is not stored: it
        /// is used only here to subscribe, so no other method of this class can publish or
        /// subscribe through it.
        /// </summary>
        public MainWindowViewModel(IRegionManager regionManager,
                                   IEventAggregator eventAggregator,
                                   IHttpClientFactory httpClientFactory,
                                   Wrappers.DialogServiceWrapper wrappedDialogService,
                                   LogglyLogStorageService logService,
                                   ProductionUrlsResolvingService urlResolver)
        {
            this.regionManager = regionManager;
            this.httpClientFactory = httpClientFactory;
            this.wrappedDialogService = wrappedDialogService;
            this.logService = logService;
            this.urlResolver = urlResolver;

            // Each command wraps a handler method. Hover commands come in enter/leave pairs, one
            // pair per button, and the view binds to these properties.
            UpdateButtonMouseLeaveCommand = new DelegateCommand(HandleUpdateButtonMouseLeave);
            UpdateButtonMouseEnterCommand = new DelegateCommand(HandleUpdateButtonMouseEnter);
            // DelegateCommand takes an Action, so this async lambda runs as async void: Execute
            // returns at the handler's first await, not when the download handling ends.
            DownloadUpdateButtonClickedCommand = new DelegateCommand(async () => await HandleDownloadUpdateButtonClicked());
            DownloadDataFilesButtonMouseLeaveCommand = new DelegateCommand(HandleDownloadDataFilesButtonMouseLeave);
            DownloadDataFilesButtonMouseEnterCommand = new DelegateCommand(HandleDownloadDataFilesButtonMouseEnter);
            FilesSynchronizationButtonClickedCommand = new DelegateCommand(async () => await HandleFilesSynchronizationButtonClicked());
            SendSupportDataButtonClickedCommand = new DelegateCommand(async () => await HandleSendSupportDataButtonClicked());
            SendAllDataButtonMouseLeaveCommand = new DelegateCommand(HandleSendAllDataButtonMouseLeave);
            SendAllDataButtonMouseEnterCommand = new DelegateCommand(HandleSendAllDataButtonMouseEnter);
            ViewMemoryCardDataButtonClickedCommand = new DelegateCommand(async () => await HandleViewMemoryCardDataButtonClicked());
            MemoryDataButtonMouseLeaveCommand = new DelegateCommand(HandleMemoryDataButtonMouseLeave);
            MemoryDataButtonMouseEnterCommand = new DelegateCommand(HandleMemoryDataButtonMouseEnter);
            RegisterDeviceButtonClickedCommand = new DelegateCommand(async () => await HandleRegisterDeviceButtonClicked());
            RegisterDeviceButtonMouseLeaveCommand = new DelegateCommand(HandleRegisterDeviceButtonMouseLeave);
            RegisterDeviceButtonMouseEnterCommand = new DelegateCommand(HandleRegisterDeviceButtonMouseEnter);
            ShowDeviceInformationsButtonClickedCommand = new DelegateCommand(async () => await HandleShowDeviceInformationsButtonClicked());
            // Unlike the other click commands, this one wraps a synchronous handler directly, so
            // Execute returns only after the handler has finished.
            ShowSoftwareInformationsButtonClickedCommand = new DelegateCommand(HandleShowSoftwareInformationsButtonClicked);
            ShowBetaUpdatePossibleButtonClickedCommand = new DelegateCommand(async () => await HandleShowBetaUpdatePossibleButtonClicked());
            DeviceDetailsButtonMouseLeaveCommand = new DelegateCommand(HandleDeviceDetailsButtonMouseLeave);
            DeviceDetailsButtonMouseEnterCommand = new DelegateCommand(HandleDeviceDetailsButtonMouseEnter);
            SoftwareInfoButtonMouseLeaveCommand = new DelegateCommand(HandleSoftwareInfoButtonMouseLeave);
            SoftwareInfoButtonMouseEnterCommand = new DelegateCommand(HandleSoftwareInfoButtonMouseEnter);
            DisconnectButtonMouseLeaveCommand = new DelegateCommand(HandleDisconnectButtonMouseLeave);
            DisconnectButtonMouseEnterCommand = new DelegateCommand(HandleDisconnectButtonMouseEnter);
            // Connect is awaited inside its lambda, while Disconnect on the next line is bound
            // synchronously.
            ConnectButtonClickedCommand = new DelegateCommand(async () => await HandleConnectButtonClicked());
            DisconnectButtonClickedCommand = new DelegateCommand(HandleDisconnectButtonClicked);
            ConnectButtonMouseLeaveCommand = new DelegateCommand(HandleConnectButtonMouseLeave);
            ConnectButtonMouseEnterCommand = new DelegateCommand(HandleConnectButtonMouseEnter);

            // The device initializer reports its end and, after it, the view the user asked for.
            eventAggregator.GetEvent<DeviceInitializedEvent>().Subscribe(HandleDeviceInitializedEvent);
            // These events carry no payload, so each subscription simply calls the matching click
            // handler. A new navigation target needs both a command and a subscription here if it
            // should be reachable both ways.
            eventAggregator.GetEvent<NavigateToDeviceUpdateViewEvent>().Subscribe(async () => await HandleDownloadUpdateButtonClicked());
            eventAggregator.GetEvent<NavigateToFileSynchronizationViewEvent>().Subscribe(async () => await HandleFilesSynchronizationButtonClicked());
            eventAggregator.GetEvent<NavigateToSendSupportDataViewEvent>().Subscribe(async () => await HandleSendSupportDataButtonClicked());
            eventAggregator.GetEvent<NavigateToOpenSDCardEvent>().Subscribe(async () => await HandleViewMemoryCardDataButtonClicked());
            eventAggregator.GetEvent<NavigateToRegistrationViewEvent>().Subscribe(async () => await HandleRegisterDeviceButtonClicked());
            eventAggregator.GetEvent<NavigateToDeviceInformationsViewEvent>().Subscribe(async () => await HandleShowDeviceInformationsButtonClicked());

            // A fixed literal shown as is; it is not read from the assembly, so it must be edited
            // by hand when the version changes.
            SoftwareVersionLabelContent = "ver. 2.24.01.23";
            // Starting state before any device has connected: the connect button and beta-update
            // button show, and registration is enabled. Properties not set here keep their default
            // values, false or null.
            IsConnectButtonVisible = true;
            IsRegisterDeviceButtonEnabled = true;
            IsShowBetaUpdatePossibleButtonVisible = true;
            // Starting image for each button, taken from the project resources; these lines only
            // set the values shown when the window first opens.
            UpdateButtonImageSource = Resources.UpdateDevice;
            DownloadDataFilesButtonImageSource = Resources.DownloadFiles;
            SendAllDataFilesButtonImageSource = Resources.SendAllData;
            MemoryDataButtonImageSource = Resources.MemoryData;
            RegisterDeviceButtonImageSource = Resources.RegisterDevice;
            DeviceDetailsButtonImageSource = Resources.ShowMoreDeviceDetailsOUT;
            SoftwareInfoButtonImageSource = Resources.SoftwareInfo;
            XRedBlackImageSource = Resources.XRedBlack;
            LogoBWImageSource = Resources.LogoBW;

            // A constructor cannot await, so the returned task is discarded and the update check
            // runs on after construction returns. Anything it sets may therefore change after the
            // window is already bound and visible.
            _ = CheckIfApplicationUpdateIsAvailable();
        }

        #region DelegateCommands

        /// <summary>
        /// Each command property has a private setter and is assigned only in the constructor, so
        /// bindings see one fixed instance for the object's lifetime.
        /// </summary>
        public DelegateCommand UpdateButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand UpdateButtonMouseEnterCommand { get; private set; }

        public DelegateCommand DownloadUpdateButtonClickedCommand { get; private set; }

        public DelegateCommand DownloadDataFilesButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand DownloadDataFilesButtonMouseEnterCommand { get; private set; }

        public DelegateCommand FilesSynchronizationButtonClickedCommand { get; private set; }

        public DelegateCommand SendSupportDataButtonClickedCommand { get; private set; }

        public DelegateCommand SendAllDataButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand SendAllDataButtonMouseEnterCommand { get; private set; }

        public DelegateCommand ViewMemoryCardDataButtonClickedCommand { get; private set; }

        public DelegateCommand MemoryDataButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand MemoryDataButtonMouseEnterCommand { get; private set; }

        public DelegateCommand RegisterDeviceButtonClickedCommand { get; private set; }

        public DelegateCommand RegisterDeviceButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand RegisterDeviceButtonMouseEnterCommand { get; private set; }

        public DelegateCommand ShowDeviceInformationsButtonClickedCommand { get; private set; }

        public DelegateCommand ShowSoftwareInformationsButtonClickedCommand { get; private set; }

        /// <summary>
        /// Bound to the beta-update button, which the constructor makes visible at start; its
        /// handler is async like most click handlers.
        /// </summary>
        public DelegateCommand ShowBetaUpdatePossibleButtonClickedCommand { get; private set; }

        public DelegateCommand DeviceDetailsButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand DeviceDetailsButtonMouseEnterCommand { get; private set; }

        public DelegateCommand SoftwareInfoButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand SoftwareInfoButtonMouseEnterCommand { get; private set; }

        public DelegateCommand DisconnectButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand DisconnectButtonMouseEnterCommand { get; private set; }

        /// <summary>
        /// Its handler is awaited inside an async lambda, so a second click can start a new connect
        /// attempt before the first one ends.
        /// </summary>
        public DelegateCommand ConnectButtonClickedCommand { get; private set; }

        public DelegateCommand DisconnectButtonClickedCommand { get; private set; }

        public DelegateCommand ConnectButtonMouseLeaveCommand { get; private set; }

        /// <summary>
        /// The last hover command. Like the others, it is created in the constructor before any
        /// event subscription, so each command exists before an event can fire.
        /// </summary>
        public DelegateCommand ConnectButtonMouseEnterCommand { get; private set; }

        #endregion
    }
}
