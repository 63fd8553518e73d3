/*
 * When the pointer leaves the device details button, the handler empties the bound description
 * label and sets the button image to the ShowMoreDeviceDetailsOUT resource.
 */
using LorriTia.Properties;
using LorriTia.Services;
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
        private void HandleDeviceDetailsButtonMouseLeave()
        {
            DescriptionLabelContent = string.Empty;
            DeviceDetailsButtonImageSource = Resources.ShowMoreDeviceDetailsOUT;
        }
    }
}
