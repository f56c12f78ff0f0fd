/*
 * Code-behind for the tracked asset editing control; its only logic is loading its XAML layout in
 * the constructor.
 */
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Logique d'interaction pour AddEditTrackedAssetView.xaml
    /// </summary>
    public partial class AddEditTrackedAssetView : UserControl
    {
        public AddEditTrackedAssetView()
        {
            InitializeComponent();
        }
    }
}
