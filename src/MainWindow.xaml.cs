using System.Windows;

namespace PrtblBuilder
{
    /// <summary>
    /// Main window of the wizard; its DataContext is the ViewModel set in XAML.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
