/*
 * Turns a delete action into two steps: clicking the delete button swaps it for a confirm panel,
 * confirming runs the bound ValidateCommand, and cancelling brings the delete button back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CryptoApp.WPF.CustomControls
{
    public partial class ConfirmButton : UserControl
    {
        public ConfirmButton()
        {
            InitializeComponent();
            // Each load, including re-adding the control to the visual tree, resets it to show
            // only the delete button.
            Loaded += ConfirmButton_Loaded;
        }

        private void ConfirmButton_Loaded(object sender, RoutedEventArgs e)
        {
            BTDelete.Visibility = Visibility.Visible;
            ConfirmPanel.Visibility = Visibility.Collapsed;
        }

        // ICommand
        public ICommand ValidateCommand
        {
            get => (ICommand)GetValue(ValidateCommandProperty);
            set => SetValue(ValidateCommandProperty, value);
        }

        // Dependency Property
        public static readonly DependencyProperty ValidateCommandProperty =
            DependencyProperty.Register(
                "ValidateCommand",
                typeof(ICommand),
                typeof(ConfirmButton),
                new PropertyMetadata(null)
            );


        /// <summary>
        /// First step: hides the delete button and shows the confirm panel instead.
        /// </summary>
        private void BTDelete_Click(object sender, RoutedEventArgs e)
        {
            BTDelete.Visibility = Visibility.Collapsed;
            ConfirmPanel.Visibility = Visibility.Visible;
        }

        private void BTConfirm_Click(object sender, RoutedEventArgs e)
        {
            // With no command bound, confirming does nothing.
            if (ValidateCommand != null)
            {
                // The control's DataContext is the command parameter, so the bound item reaches
                // the command.
                ValidateCommand.Execute(this.DataContext);
            }
        }

        private void BTCancel_Click(object sender, RoutedEventArgs e)
        {
            BTDelete.Visibility = Visibility.Visible;
            ConfirmPanel.Visibility = Visibility.Collapsed;
        }
    }
}
