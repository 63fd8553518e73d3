/*
 * User control whose constructor only builds the content its XAML declares.
 */
using System.Windows.Controls;

namespace LorriTia.Views
{
    public partial class ConfirmDialogView : UserControl
    {
        public ConfirmDialogView()
        {
            InitializeComponent();
        }
    }
}
