/*
 * Mouse-over handlers for the main window's buttons. Each enter handler puts that button's text
 * into the shared DescriptionLabelContent and swaps in the coloured image, and each leave handler
 * clears the label and restores the normal image. All buttons share the one label, so the last
 * event to fire decides what it shows.
 */
using Common.StaticResources;
using LorriTia.Properties;
using Prism.Mvvm;
using Prism.Regions;

namespace LorriTia.ViewModels

{
    public partial class MainWindowViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Undoes the hover state, clearing the description and restoring the normal image.
        /// </summary>
        private void HandleDownloadDataFilesButtonMouseLeave() {
            DescriptionLabelContent = string.Empty;
            DownloadDataFilesButtonImageSource = Resources.DownloadFiles;
        }

        /// <summary>
        /// Shows the synchronization description and the coloured image; the leave handler above
        /// undoes both.
        /// </summary>
        private void HandleDownloadDataFilesButtonMouseEnter()
        {
            DescriptionLabelContent = StringDescriptions.FileSynchronizationButtonDescription;
            DownloadDataFilesButtonImageSource = Resources.DownloadFilesColoured;
        }

        /// <summary>
        /// The update button follows the same enter and leave pattern, with its own description and
        /// images.
        /// </summary>
        private void HandleUpdateButtonMouseEnter()
        {
            DescriptionLabelContent = StringDescriptions.UpdateButtonDescription;
            UpdateButtonImageSource = Resources.UpdateDeviceColoured;
        }

        private void HandleUpdateButtonMouseLeave()
        {
            DescriptionLabelContent = string.Empty;
            UpdateButtonImageSource = Resources.UpdateDevice;
        }

        /// <summary>
        /// Send-all-data hover: shows that button's description and its coloured image.
        /// </summary>
        private void HandleSendAllDataButtonMouseEnter()
        {
            DescriptionLabelContent = StringDescriptions.SendAllDataButtonDescription;
            SendAllDataFilesButtonImageSource = Resources.SendAllDataColoured;
        }

        private void HandleSendAllDataButtonMouseLeave()
        {
            DescriptionLabelContent = string.Empty;
            SendAllDataFilesButtonImageSource = Resources.SendAllData;
        }

        /// <summary>
        /// Memory-data hover swaps MemoryDataButtonImageSource, which the leave handler below
        /// resets.
        /// </summary>
        private void HandleMemoryDataButtonMouseEnter()
        {
            DescriptionLabelContent = StringDescriptions.MemoryDataButtonDescription;
            MemoryDataButtonImageSource = Resources.MemoryDataColoured;
        }

        private void HandleMemoryDataButtonMouseLeave()
        {
            DescriptionLabelContent = string.Empty;
            MemoryDataButtonImageSource = Resources.MemoryData;
        }

        /// <summary>
        /// Register-device hover; this changes only the image, while the click handler decides
        /// whether registration may go ahead.
        /// </summary>
        private void HandleRegisterDeviceButtonMouseEnter()
        {
            DescriptionLabelContent = StringDescriptions.RegisterDeviceButtonDescription;
            RegisterDeviceButtonImageSource = Resources.RegisterDeviceColoured;
        }

        private void HandleRegisterDeviceButtonMouseLeave()
        {
            DescriptionLabelContent = string.Empty;
            RegisterDeviceButtonImageSource = Resources.RegisterDevice;
        }

        /// <summary>
        /// Clears the shared description and puts the normal software-info image back.
        /// </summary>
        private void HandleSoftwareInfoButtonMouseLeave()
        {
            DescriptionLabelContent = string.Empty;
            SoftwareInfoButtonImageSource = Resources.SoftwareInfo;
        }
    }
}
