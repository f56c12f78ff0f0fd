/*
 * Loads the main window's markup and publishes the instance through a static property, which
 * LoggedInView uses to move, resize and close the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace CryptoApp.WPF
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow Instance { get; set; }
        
        public MainWindow()
        {            
            InitializeComponent();

            // Set after InitializeComponent; a later MainWindow replaces the reference.
            Instance = this;
        }
    }
}
