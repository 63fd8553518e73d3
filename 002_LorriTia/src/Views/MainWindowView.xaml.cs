/*
 * Main window that builds its XAML content and uses the given view model as its binding source.
 */
using System.Windows;
using LorriTia.ViewModels;

namespace LorriTia.Views
{
    public partial class MainWindowView : Window
    {
        public MainWindowView(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
