/*
 * Sets the main window's description label to the software info button's description text and
 * switches that button's image to its coloured resource.
 */
using LorriTia.Properties;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Windows;
using Common;
using Common.StaticResources;
using System.Runtime;
using System.Windows.Threading;
using System.Net.Http;

namespace LorriTia.ViewModels
{
    public partial class MainWindowViewModel : BindableBase, INavigationAware
    {
        #region Software Info Button

        /// <summary>
        /// Takes no input and only assigns two properties, so repeated calls leave the same state.
        /// </summary>
        private void HandleSoftwareInfoButtonMouseEnter()
        {
            DescriptionLabelContent = StringDescriptions.SoftwareInfoButtonDescription;
            SoftwareInfoButtonImageSource = Resources.SoftwareInfoColoured;
        }
        #endregion
    }
}
