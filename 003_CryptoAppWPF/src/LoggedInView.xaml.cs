/*
 * Hosts the signed-in screen and drives the main window from it. The constructor loads the markup,
 * takes LoggedInViewModel from the app's service container outside the designer, sets the gauge
 * label format and hooks Loaded. On load, the window's maximum size is capped to the primary
 * screen's maximized area and the caption buttons are synced to the window state. Every window
 * action goes through the static MainWindow.Instance, which the MainWindow constructor sets.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.Message;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CryptoApp.WPF
{
    /// <summary>
    /// Logique d'interaction pour LoggedInView.xaml
    /// </summary>
    public partial class LoggedInView : UserControl
    {
        public LoggedInView()
        {
            InitializeComponent();

            if (!DesignerProperties.GetIsInDesignMode(this))
                DataContext = App.Current.Services.GetService(typeof(LoggedInViewModel));

            // A gauge value of 42 is labelled 42%.
            SyncGauge.LabelFormatter = val => val.ToString() + "%";

            Loaded += LoggedInView_Loaded;
        }

        private void LoggedInView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!DesignerProperties.GetIsInDesignMode(this))
                {
                    MainWindow.Instance.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                    MainWindow.Instance.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                    RefreshMaximizeRestoreButton();
                }
            }
            catch (Exception ex)
            {
                // A failure here is reported as an ErrorMessage on the default messenger instead
                // of escaping the Loaded event.
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, ex.Message));
            }
        }

        /// <summary>
        /// The maximize button, the restore button and a double-click on the drag area all share
        /// this handler. Any state other than Maximized, Minimized included, goes to Maximized.
        /// </summary>
        private void BTMaxiResto_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Instance.WindowState == WindowState.Maximized)
                MainWindow.Instance.WindowState = WindowState.Normal;
            else
                MainWindow.Instance.WindowState = WindowState.Maximized;

            RefreshMaximizeRestoreButton();
        }

        private void BTMinimize_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.WindowState = WindowState.Minimized;
        }

        private void DragingGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove returns only when the button is released, so the double-click check runs
            // after any drag.
            MainWindow.Instance.DragMove();

            // Double click toggles between maximized and normal state
            if (e.ClickCount == 2)
                BTMaxiResto_Click(sender, e);
        }

        /// <summary>
        /// Shows only one of the maximize and restore buttons to match the window state. It insets
        /// the main grid by 8 on each side while maximized and by 0 otherwise.
        /// </summary>
        private void RefreshMaximizeRestoreButton()
        {
            if (MainWindow.Instance.WindowState == WindowState.Maximized)
            {
                BTMaximize.Visibility = Visibility.Collapsed;
                BTRestore.Visibility = Visibility.Visible;
                MainGrid.Margin = new Thickness(8, 8, 8, 8);
                return;
            }

            BTMaximize.Visibility = Visibility.Visible;
            BTRestore.Visibility = Visibility.Collapsed;
            MainGrid.Margin = new Thickness(0, 0, 0, 0);
        }

        private void BTClose_Click(object sender, RoutedEventArgs e)
        {
            // The close is logged and tracked before the window closes.
            WeakReferenceMessenger.Default.Send(new LogMessage("App closing"));
            Tracking.Track("app_closed", null);
            MainWindow.Instance.Close();
        }
    }
}
