using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using Microsoft.Web.WebView2.Core;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace CryptoApp.WPF.LoggedInViews
{
    /// <summary>
    /// Logique d'interaction pour AIAgentView.xaml
    /// </summary>
    public partial class AIAgentView : UserControl
    {
        /// <summary>
        /// Hosts the AI assistant page in WebView2 and follows HtmlUri on whichever view model is
        /// the current DataContext.
        /// </summary>
        public AIAgentView()
        {            
            InitializeComponent();

            // Subscribe to DataContext changes
            DataContextChanged += AIAgentView_DataContextChanged;

            // Initialize WebView2
            InitializeWebView();
        }

        private async void InitializeWebView()
        {
        }

        // Handle property changes in the view model
        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Check if the HtmlUri property has changed
            if (e.PropertyName == nameof(AIAgentViewModel.HtmlUri))
            {
                // Only AIAgentViewModel instances are subscribed, so the cast does not fail.
                var viewModel = (AIAgentViewModel)sender!;
                // A null HtmlUri shows a blank page so the previous content does not stay on
                // screen.
                if (viewModel.HtmlUri != null)
                {
                    // Set the WebView 2 Source
                    WebView.Source = viewModel.HtmlUri;                    
                }
                else
                    WebView.Source = new Uri("about:blank");
            }
        }

        private void ReportAiContent_Click(object sender, RoutedEventArgs e)
        {
            // The subject and body are escaped separately so that spaces, line breaks and '&' do
            // not break the mailto query string.
            string subject = Uri.EscapeDataString("EvneRen AI content report - STORE_PRODUCT_ID");
            string body = Uri.EscapeDataString(
                "Please describe the inappropriate AI-generated content you encountered.\r\n\r\n" +
                $"Date: {DateTime.Now:yyyy-MM-dd HH:mm}\r\n" +
                "App version: " + CryptoApp.Core.App.Version + "\r\n" +
                "\r\nDetails:\r\n");

            try
            {
                // UseShellExecute hands the mailto link to the user's default mail client.
                Process.Start(new ProcessStartInfo
                {
                    FileName = $"mailto:support@appmaker.example?subject={subject}&body={body}",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // When no mail client is registered, the address is shown so the user can still
                // send the report by hand.
                MessageBox.Show(
                    "Could not open your email client. Please send your report to support@appmaker.example.\r\n\r\n" + ex.Message,
                    "Report AI content",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        // Method to handle DataContext change
        private void AIAgentView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Remove handler from old ViewModel if exists
            if (e.OldValue is AIAgentViewModel oldViewModel)
            {
                // Unsubscribing from the old view model stops it from keeping this view alive and
                // from changing its page.
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            // Add handler to new ViewModel
            if (e.NewValue is AIAgentViewModel newViewModel)
            {
                newViewModel.PropertyChanged += ViewModel_PropertyChanged;
                // The URI is applied right away because no PropertyChanged event fires for a value
                // the view model already holds; a null HtmlUri shows a blank page, as above.
                this.WebView.Source = newViewModel.HtmlUri ?? new Uri("about:blank");
            }
        }
    }
}
