/*
 * Custom LiveCharts tooltip for a two-series chart that turns the hovered points into bindable
 * text and colours: a rounded total and, for each of the first two series, its title, amount and
 * share of the total. Setting Data recomputes every derived property. Each property setter raises
 * PropertyChanged, so the XAML, which binds to this control through its own DataContext,
 * refreshes. The setter expects every hovered point to wrap a DateTimePoint and needs at least two
 * points, the first treated as crypto and the second as cash.
 */
using LiveCharts;
using LiveCharts.Definitions.Charts;
using LiveCharts.Defaults;
using LiveCharts.Helpers;
using LiveCharts.Wpf;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CryptoApp.WPF.UserControls
{
    public partial class ChartCustomToolTip : System.Windows.Controls.UserControl, LiveCharts.Wpf.IChartTooltip, INotifyPropertyChanged
    {
        private LiveCharts.Wpf.TooltipData _data;
        private double total;
        private string cryptoText;
        private Brush cryptoColor;
        private string cashText;
        private Brush cashColor;

        public ChartCustomToolTip()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public LiveCharts.Wpf.TooltipData Data
        {
            get { return _data; }
            set
            {
                _data = value;
                // Total is shown rounded to whole dollars, but the shares below divide by the exact
                // sum. For example, amounts 1200.4 and 800.3 give a Total of 2001 and 60%.
                double sum = value.Points.Sum(p =>(p.ChartPoint.Instance as DateTimePoint).Value);
                Total = Math.Round(sum,0);
                OnPropertyChanged("Data");

                // Points[0] supplies the crypto line and Points[1] the cash line, so the order of
                // the chart's series decides which label gets which value.
                double cryptoAmount = (value.Points[0].ChartPoint.Instance as DateTimePoint).Value;
                // A sum of zero shows shares of 0% instead of NaN.
                CryptoText = $"{value.Points[0].Series.Title}: ${Math.Round(cryptoAmount,0)} {Math.Round((sum == 0 ? 0 : cryptoAmount / sum) * 100,2)}%";
                // The series stroke is reused so the text colour matches the line on the chart.
                CryptoColor = value.Points[0].Series.Stroke;

                double cashAmount = (value.Points[1].ChartPoint.Instance as DateTimePoint).Value;
                CashText = $"{value.Points[1].Series.Title}: ${Math.Round(cashAmount,0)} {Math.Round((sum == 0 ? 0 : cashAmount / sum) * 100,2)}%";
                CashColor = value.Points[1].Series.Stroke;
            }
        }
        /// <summary>
        /// Total, the text and the colour properties are normally set from Data, but each setter
        /// notifies bindings on its own, so setting one directly also refreshes the view.
        /// </summary>
        public double Total
        {
            get { return total; }
            set
            {
                total= value;
                OnPropertyChanged("Total");
            }
        }
        public string CryptoText
        {
            get { return cryptoText; }
            set
            {
                cryptoText = value;
                this.OnPropertyChanged("CryptoText");
            }
        }

        public Brush CryptoColor
        {
            get { return cryptoColor; }
            set
            {
                cryptoColor = value;
                this.OnPropertyChanged("CryptoColor");
            }
        }

        public string CashText
        {
            get { return cashText; }
            set
            {
                cashText = value;
                this.OnPropertyChanged("CashText");
            }
        }

        public Brush CashColor
        {
            get { return cashColor; }
            set
            {
                cashColor = value;
                this.OnPropertyChanged("CashColor");
            }
        }

          /// <summary>
          /// Stored for LiveCharts; nothing in this control reads it.
          /// </summary>
          public LiveCharts.TooltipSelectionMode? SelectionMode { get; set; }

        /// <summary>
        /// A null property name tells WPF bindings that all properties changed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
