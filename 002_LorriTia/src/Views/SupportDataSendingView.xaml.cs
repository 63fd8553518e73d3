/*
 * User control with no logic; the constructor builds its XAML-declared content.
 */
using System.Windows.Controls;

namespace LorriTia.Views
{
    public partial class SupportDataSendingView : UserControl
    {
        public SupportDataSendingView()
        {
            InitializeComponent();
        }
    }
}
