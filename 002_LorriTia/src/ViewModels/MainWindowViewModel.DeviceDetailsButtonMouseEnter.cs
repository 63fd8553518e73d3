/*
 * Reacts to the pointer entering the device details button by showing that button's description
 * text and switching the button to its hover image.
 */
using Common.StaticResources;
using System.IO.Compression;
using System.Windows;
using System.Windows.Forms;
using LorriTia.Properties;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using LorriTia.Views;

namespace LorriTia.ViewModels
{
    public partial class MainWindowViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Only assigns two properties; nothing in this method restores the earlier description or
        /// image.
        /// </summary>
        private void HandleDeviceDetailsButtonMouseEnter()
        {
            DescriptionLabelContent = StringDescriptions.DeviceDetailsButtonDescription;
            DeviceDetailsButtonImageSource = Resources.DeviceDetailsButtonHoverImage;
        }
    }
}
