using Common.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System.Net.Http;

namespace LorriTia.ViewModels
{
    public partial class MainWindowViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// These fields are readonly, so they can only be assigned in a constructor of this class,
        /// and every part of the partial class shares the same instances.
        /// </summary>
        private readonly IRegionManager regionManager;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly Wrappers.DialogServiceWrapper wrappedDialogService;
        private readonly LogglyLogStorageService logService;
        private readonly ProductionUrlsResolvingService urlResolver;

        #region DelegateCommands

        /// <summary>
        /// The commands are auto-properties that raise no PropertyChanged, so a binding reads each
        /// one once. Assign every command before the view binds. Replacing one later leaves the
        /// view holding the old command. The private setter means only this class can replace them.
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

        public DelegateCommand ShowBetaUpdatePossibleButtonClickedCommand { get; private set; }

        public DelegateCommand DeviceDetailsButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand DeviceDetailsButtonMouseEnterCommand { get; private set; }

        public DelegateCommand SoftwareInfoButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand SoftwareInfoButtonMouseEnterCommand { get; private set; }

        public DelegateCommand DisconnectButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand DisconnectButtonMouseEnterCommand { get; private set; }

        public DelegateCommand ConnectButtonClickedCommand { get; private set; }

        public DelegateCommand DisconnectButtonClickedCommand { get; private set; }

        public DelegateCommand ConnectButtonMouseLeaveCommand { get; private set; }

        public DelegateCommand ConnectButtonMouseEnterCommand { get; private set; }

        #endregion
    }
}
