using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Interaction logic for PublicKeysView.xaml
    /// </summary>
    public partial class PublicKeysView : UserControl
    {
        /// <summary>
        /// The view holds only a DataGrid; no behaviour lives in the code-behind.
        /// </summary>
        public PublicKeysView()
        {
            InitializeComponent();
        }
    }
}
