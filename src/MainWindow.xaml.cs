using System.Windows;

namespace SmartCodeDesigner
{
    /// <summary>
    /// Shares the one view model that the editor creates.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = Editor.DataContext;
        }
    }
}
