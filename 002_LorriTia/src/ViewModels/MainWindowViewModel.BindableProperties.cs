/*
 * Holds the main window's display state as bindable properties: visibility and enabled flags,
 * label texts, and image sources for buttons and logos. Each property keeps its value in a private
 * field and writes through Prism's SetProperty, so a bound view updates when other parts of the
 * view model assign new values. The class also takes part in Prism region navigation. It asks to
 * be reused for every request and does nothing on arrival or departure.
 */
using Prism.Mvvm;
using Prism.Regions;

namespace LorriTia.ViewModels
{
    public partial class MainWindowViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// These backing fields start as false or null until something elsewhere in the view model
        /// assigns them.
        /// </summary>
        private bool isShowBetaUpdatePossibleButtonVisible;
        private bool isRegisterDeviceButtonEnabled;
        private bool isConnectButtonVisible;
        private bool isDeviceSerialNumberLabelVisible;
        private string softwareVersionLabelContent;
        private string deviceSerialNumberLabelContent;
        private string descriptionLabelContent;
        private string updateButtonImageSource;
        private string downloadDataFilesButtonImageSource;
        private string sendAllDataButtonImageSource;
        private string memoryDataButtonImageSource;
        private string registerDeviceButtonImageSource;
        private string deviceDetailsButtonImageSource;
        private string softwareInfoButtonImageSource;
        private string xRedBlackImageSource;
        private string logoBWImageSource;

        /// <summary>
        /// Left empty, so arriving at this view reads no navigation parameters and changes no
        /// property.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {

        }

        /// <summary>
        /// Returning true lets the region navigation service reuse this instance for any request
        /// instead of creating a new one, so property values survive between visits.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Left empty, so leaving the view keeps every property value unchanged.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public bool IsShowBetaUpdatePossibleButtonVisible
        {
            get => isShowBetaUpdatePossibleButtonVisible;
            // SetProperty stores the value and raises PropertyChanged only when it differs from
            // the current one, so assigning the same value again causes no view update.
            set => SetProperty(ref isShowBetaUpdatePossibleButtonVisible, value);
        }

        public bool IsRegisterDeviceButtonEnabled
        {
            get => isRegisterDeviceButtonEnabled;
            set => SetProperty(ref isRegisterDeviceButtonEnabled, value);
        }

        public bool IsConnectButtonVisible
        {
            get => isConnectButtonVisible;
            set => SetProperty(ref isConnectButtonVisible, value);
        }

        public bool IsDeviceSerialNumberLabelVisible
        {
            get => isDeviceSerialNumberLabelVisible;
            set => SetProperty(ref isDeviceSerialNumberLabelVisible, value);
        }


        public string SoftwareVersionLabelContent
        {
            get => softwareVersionLabelContent;
            set => SetProperty(ref softwareVersionLabelContent, value);
        }

        public string DeviceSerialNumberLabelContent
        {
            get => deviceSerialNumberLabelContent;
            set => SetProperty(ref deviceSerialNumberLabelContent, value);
        }

        public string DescriptionLabelContent
        {
            get => descriptionLabelContent;
            set => SetProperty(ref descriptionLabelContent, value);
        }

        public string UpdateButtonImageSource
        {
            get => updateButtonImageSource;
            set => SetProperty(ref updateButtonImageSource, value);
        }

        public string DownloadDataFilesButtonImageSource
        {
            get => downloadDataFilesButtonImageSource;
            set => SetProperty(ref downloadDataFilesButtonImageSource, value);
        }

        /// <summary>
        /// Bindings must use this public name, which differs from the name of its backing field.
        /// </summary>
        public string SendAllDataFilesButtonImageSource 
        { get => sendAllDataButtonImageSource; set => SetProperty(ref sendAllDataButtonImageSource, value); }

        public string MemoryDataButtonImageSource 
        { get => memoryDataButtonImageSource; set => SetProperty(ref memoryDataButtonImageSource, value); }

        public string RegisterDeviceButtonImageSource
        { get => registerDeviceButtonImageSource; set => SetProperty(ref registerDeviceButtonImageSource, value); }

        public string DeviceDetailsButtonImageSource
        { get => deviceDetailsButtonImageSource; set => SetProperty(ref deviceDetailsButtonImageSource, value); }

        public string SoftwareInfoButtonImageSource
        { get => softwareInfoButtonImageSource; set => SetProperty(ref softwareInfoButtonImageSource, value); }

        public string XRedBlackImageSource
        {
            get => xRedBlackImageSource; set => SetProperty(ref xRedBlackImageSource, value);
        }

        /// <summary>
        /// Like the other image sources, this holds a string rather than an image object, so
        /// changing the picture means assigning a different string.
        /// </summary>
        public string LogoBWImageSource
        {
            get => logoBWImageSource; set => SetProperty(ref logoBWImageSource, value);
        }
    }
}
