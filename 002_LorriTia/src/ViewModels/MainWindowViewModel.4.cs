using LorriTia.BusinessLogic.Services.Interfaces;
using LorriTia.BusinessLogic.Utilities;
using LorriTia.CommonModules.Constants;
using LorriTia.CommonModules.ErrorHandlers;
using LorriTia.CommonModules.Models;
using LorriTia.DeviceCommunication.Constants;
using LorriTia.DeviceCommunication.Helpers;
using LorriTia.DeviceCommunication.Helpers.Interfaces;
using LorriTia.DeviceCommunication.Models;
using LorriTia.DeviceCommunication.WindowsHidFilter;
using LorriTia.Extensions;
using LorriTia.Models;
using LorriTia.Models.Configuration.BottomPanel;
using LorriTia.Models.Enums;
using LorriTia.Resources.Locales;
using LorriTia.Resources.Styles;
using LorriTia.Services;
using LorriTia.Services.Helpers;
using LorriTia.Services.Helpers.Interfaces;
using LorriTia.Services.Interfaces;
using LorriTia.Services.WindowsFormsBridge;
using LorriTia.Validation.Interfaces;
using LorriTia.ViewModels.MenuConfiguration;
using LorriTia.ViewModels.Popups;
using LorriTia.Views;
using Prism.Commands;
using Prism.DryIoc;
using Prism.Mvvm;
using Prism.Regions;
using System.Windows;

namespace LorriTia.ViewModels
{
    public partial class MainWindowViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Runs when the pointer leaves the device-details button.
        /// </summary>
        private void HandleDeviceDetailsButtonMouseLeave()
        {
            // Empty the hint so the description label stops showing this button's text once the
            // pointer leaves.
            DescriptionLabelContent = string.Empty;
            // Put the default "show more details" image back, so the button no longer looks
            // hovered after the pointer is gone.
            DeviceDetailsButtonImageSource = DeviceDetailsButtonImages.ShowMoreDeviceDetailsOUT;
        }
    }
}
