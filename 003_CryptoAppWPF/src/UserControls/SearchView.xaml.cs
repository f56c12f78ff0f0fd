/*
 * An autocomplete search box. Each keystroke is copied into SearchText for the host to act on, and
 * the host sends results back through ItemsSource. Those results fill the list and open the popup,
 * or close it when there are none. IsSearching shows or hides the progress bar. Up and Down move
 * through the results, and Enter or a mouse click on a result publishes it as SelectedItem and
 * then clears the box.
 */
using CryptoApp.Core;
using CryptoApp.Core.SecureString;
using CryptoApp.Core.ViewModels;
using CryptoApp.WPF.MVVM.View;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Interaction logic for SearchView.xaml
    /// </summary>
    public partial class SearchView : UserControl
    {

        // is searching
        public bool IsSearching
        {
            get { return (bool)GetValue(IsSearchingProperty); }
            set { SetValue(IsSearchingProperty, value); }
        }

        public static readonly DependencyProperty IsSearchingProperty =
            DependencyProperty.Register("IsSearching", typeof(bool), typeof(SearchView),
                new PropertyMetadata(IsSearchingPropertyChangedCallback));

        private static void IsSearchingPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Hidden rather than Collapsed, so the bar keeps its layout space when it is not
            // shown.
            if ((bool)e.NewValue)
            {
                (d as SearchView).progressBar.Visibility = Visibility.Visible;
            }
            else (d as SearchView).progressBar.Visibility = Visibility.Hidden;
        }


        //set what the search result
        public string SearchText
        {
            get { return (string)GetValue(SearchTextProperty); }
            set { SetValue(SearchTextProperty, value); }
        }



        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register("SearchText", typeof(string), typeof(SearchView),
                new PropertyMetadata(SearchViewPropertyChangedCallBack));




        //get what the user have selected from the popup 
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }





        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(SearchView),
                new PropertyMetadata(SelectedItemChangedCallBack));





        //set what the search result _suggestions from whereever this usercontrol is used 
        public IEnumerable<object> ItemsSource
        {
            get { return (IEnumerable<object>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }



        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable<object>), typeof(SearchView),
                new PropertyMetadata(ItemsSourceChangedCallBack));


        private static void ItemsSourceChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SearchView searchView = (SearchView)d;

            // Any value that is not an IEnumerable<object> becomes null here and closes the popup.
            var newVal = e.NewValue as IEnumerable<object>;

            // The list is set directly rather than bound, and Reset clears it the same way.
            searchView.ResultListView.ItemsSource = newVal;

            //if _suggestions is null or the _suggestions does not have any items
            //close the popup
            if (newVal is null || newVal.Count() == 0)
                searchView.Popup.IsPopupOpen = false;

            //if there is at least one item in the _suggestions open popup
            else searchView.Popup.IsPopupOpen = true;

            //keep the focus in the search box
            if (!searchView.SearchTb.IsFocused)
                searchView.SearchTb.Focus();
        }





        public SearchView()
        {
            InitializeComponent();
            this.Loaded += SearchView_Loaded;
        }

        private void SearchView_Loaded(object sender, RoutedEventArgs e)
        {
            // The bar starts out hidden when the control loads.
            progressBar.Visibility = Visibility.Hidden;
        }


        private static void SearchViewPropertyChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        private static void SelectedItemChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        // keyboard nav through list of results
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // arrow up
            if (e.Key == Key.Up)
            {
                // At the first item, or with no selection (index -1 gives -2), Up does nothing.
                int index = ResultListView.SelectedIndex - 1;
                if (index >= 0)
                {
                    ResultListView.SelectedIndex = index;
                    ResultListView.ScrollIntoView(ResultListView.Items.GetItemAt(index));
                }
            }
            // arrow down
            if (e.Key == Key.Down)
            {
                // With no selection, Down gives index 0 and selects the first result.
                int index = ResultListView.SelectedIndex + 1;
                if (ResultListView.Items.Count > index)
                {
                    ResultListView.SelectedIndex = index;
                    ResultListView.ScrollIntoView(ResultListView.Items.GetItemAt(index));
                }
            }

            //enter 
            if (e.Key == Key.Enter)
            {

                // If nothing is selected, this sets SelectedItem to null before resetting.
                SelectedItem = ResultListView.SelectedItem;
                Reset();
            }
        }

        /// <summary>
        /// Setting SearchTb.Text raises TextChanged, so this also pushes an empty SearchText back
        /// to the host.
        /// </summary>
        void Reset()
        {
            this.ResultListView.ItemsSource = null;
            this.SearchTb.Text = string.Empty;
            this.progressBar.Visibility = Visibility.Hidden;
            this.Popup.IsPopupOpen = false;

        }

        private void SearchTb_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This runs on every change to the text, including the clear done by Reset.
            this.SearchText = this.SearchTb.Text;
        }


        // mouse clicker
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The result item is taken from the clicked row Grid's DataContext.
            SelectedItem = (sender as Grid).DataContext;
            Reset();

        }

    }
}
