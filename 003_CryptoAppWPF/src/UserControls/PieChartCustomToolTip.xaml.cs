/*
 * Custom LiveCharts tooltip for a pie chart that keeps the hovered TooltipData and raises
 * PropertyChanged for it. The XAML, bound to this control through its DataContext, formats the
 * points itself; unlike the other tooltips, nothing is computed in code.
 */
using LiveCharts;
using LiveCharts.Definitions.Charts;
using LiveCharts.Helpers;
using LiveCharts.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    public partial class PieChartCustomToolTip : System.Windows.Controls.UserControl, LiveCharts.Wpf.IChartTooltip, INotifyPropertyChanged
    {
        private LiveCharts.Wpf.TooltipData _data;

        public PieChartCustomToolTip()
        {
            InitializeComponent();
            // Setting DataContext to the control itself is what lets the XAML bind to Data.
            this.DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public LiveCharts.Wpf.TooltipData Data
        {
            get { return _data; }
            set
            {
                _data = value;
                OnPropertyChanged("Data");             
            }
        }
        public LiveCharts.TooltipSelectionMode? SelectionMode { get; set; }

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
