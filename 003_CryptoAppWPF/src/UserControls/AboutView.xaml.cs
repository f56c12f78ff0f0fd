using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Logique d'interaction pour AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {

        /// <summary>
        /// Loads the XAML-defined layout for the about screen.
        /// </summary>
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
