/*
 * Custom LiveCharts tooltip that writes the hovered point's date and price, plus three reference
 * prices, straight into named text blocks rather than through bindings. The three reference prices
 * are read at the moment Data is assigned, so the owner must set BreakEvenPrice, AvgPriceOut and
 * AvgPriceIn before the chart shows the tooltip. A later change to them appears only on the next
 * hover.
 */
using CryptoApp.Services;
using LiveCharts;
using LiveCharts.Definitions.Charts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    public partial class AssetHistoryChartToolTip : System.Windows.Controls.UserControl, LiveCharts.Wpf.IChartTooltip, System.ComponentModel.INotifyPropertyChanged
    {
        private LiveCharts.Wpf.TooltipData _data;

        public AssetHistoryChartToolTip()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public LiveCharts.Wpf.TooltipData Data
        {
            get { return _data; }
            set
            {
                _data = value;

                // Only the first hovered point is used, and it must wrap a DateTimePoint.
                DateTime date = ((value.Points[0].ChartPoint.Instance as DateTimePoint).DateTime);
                // A midnight timestamp is treated as a daily point and shows the date alone, while
                // 14:30 puts the time before the date.
                string dateStr = (date.Hour == 0 && date.Minute == 0) ? (date.ToString("dd.MM.yyyy")) : (date.ToString("HH:mm dd.MM.yyyy"));
                TbDate.Text = dateStr;
                TbPrice.Text = "$"+Tools.RoundPrice((decimal)(value.Points[0].ChartPoint.Instance as DateTimePoint).Value);
                TbBreakEvenLevel.Text = "$"+Tools.RoundPrice((decimal)this.BreakEvenPrice);
                TbAvgPriceOut.Text  = "$" + Tools.RoundPrice((decimal)this.AvgPriceOut);
                TbAvgPriceIn.Text = "$" + Tools.RoundPrice((decimal)this.AvgPriceIn);
            }
        }
        public LiveCharts.TooltipSelectionMode? SelectionMode { get; set; }
        public double BreakEvenPrice { get; internal set; }

        public double AvgPriceOut { get; internal set; }

        public double AvgPriceIn { get; internal set; }

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
