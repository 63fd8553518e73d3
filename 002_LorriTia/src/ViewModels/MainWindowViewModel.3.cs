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
    }
}
