using Prism.Mvvm;
using Prism.Navigation;
using Prism.Regions;
using Prism.Services.Dialogs;
using DryIoc;
using System.Windows;
using LorriTia.Services.DialogService;
using LorriTia.Services.ErrorHandlingService;
using Common;
using LorriTia.Helpers;
using System.Runtime;
using System.Windows.Threading;
using System.Net.Http;
using LorriTia.Services.BaseDataService;
using LorriTia.Helpers.MouseServices;
using LorriTia.Helpers.ButtonSoundService;
using Common.Services.ButtonSoundService;

namespace LorriTia.ViewModels
{
    public partial class MainWindowViewModel : BindableBase, INavigationAware
    {
        #region Software Info Button

        /// <summary>
        /// Pointer-enter handler for the software info button. It shows the hint and switches to
        /// the coloured icon, and resets neither value afterwards.
        /// </summary>
        private void HandleSoftwareInfoButtonMouseEnter()
        {
            DescriptionLabelContent = "Use this option to view information about this software.";
            SoftwareInfoButtonImageSource = Constants.Image.Icons.SoftwareInfoColoured;
        }
        #endregion
    }
}
