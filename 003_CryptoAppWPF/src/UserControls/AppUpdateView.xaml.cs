/*
 * Code-behind for the app update control; its constructor only loads the layout defined in XAML.
 */
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Logique d'interaction pour AppUpdateView.xaml
    /// </summary>
    public partial class AppUpdateView : UserControl
    {
        public AppUpdateView()
        {
            InitializeComponent();
        }                        
    }
}
