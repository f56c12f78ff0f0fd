using System.Windows;
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Interaction logic for ErrorView.xaml
    /// </summary>
    public partial class ErrorView : UserControl
    {
        /// <summary>
        /// Shows a close button; this code-behind holds no logic.
        /// </summary>
        public ErrorView()
        {
            InitializeComponent();
        }
    }
}
