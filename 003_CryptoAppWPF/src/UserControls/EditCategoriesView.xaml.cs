/*
 * Code-behind for the category editing view that only loads its XAML; behaviour lives in the
 * markup and its bindings.
 */
using CryptoApp.WPF.Windows;
using System.Windows;
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Interaction logic for EditCategoriesView.xaml
    /// </summary>
    public partial class EditCategoriesView : System.Windows.Controls.UserControl
    {
        public EditCategoriesView()
        {
            InitializeComponent();
        }
    }
}
