/*
 * User control whose constructor only builds the content its XAML markup declares.
 */
using System.Windows.Controls;

namespace LorriTia.Views
{
    public partial class FenvabexMessageDialogView : UserControl
    {
        public FenvabexMessageDialogView()
        {
            InitializeComponent();
        }
    }
}
