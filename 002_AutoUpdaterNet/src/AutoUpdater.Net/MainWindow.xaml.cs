using System.Windows;

namespace AutoUpdater.Net
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Loads the XAML-defined content; named elements exist only after this call.
            InitializeComponent();
        }
    }
}
