/*
 * Draws a line of past prices from a decimal array bound to ChartDataSource, on a LiveCharts chart
 * named TheChart with a Y axis named AxisY. Each change of the property runs a static callback,
 * which builds a fresh line series from the prices and replaces the chart's series.
 */
using LiveCharts.Defaults;
using LiveCharts;
using System.Windows;
using System.Windows.Controls;
using LiveCharts.Wpf;
using CryptoApp.Services;
using static CryptoApp.Services.Tools;
using System.Windows.Media;

namespace CryptoApp.WPF.UserControls
{
    /// <summary> Simple graph of 7d past prices, using LiveCharts
    /// </summary>
    public partial class SparkLineView : UserControl
    {
        /// <summary>
        /// Typed as object so any binding is accepted; only a decimal array gets drawn.
        /// </summary>
        public static readonly DependencyProperty ChartDataSourceProperty = DependencyProperty.Register(
          "ChartDataSource", typeof(object), typeof(SparkLineView),
           new PropertyMetadata(new PropertyChangedCallback(PropertyChangedCallBack)));

        public SparkLineView()
        {
            InitializeComponent();
        }

        public object ChartDataSource
        {
            get { return GetValue(ChartDataSourceProperty); }
            set { SetValue(ChartDataSourceProperty, value); }
        }

        private static void PropertyChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chartView = d as SparkLineView;
            // Null or any non-array value returns early, leaving the last drawn series on screen.
            var chartDataSource = e.NewValue as decimal[];

            if (chartDataSource is null)
                return;

            var values = new LineSeries
            {
                Title = "7d price",
                Values = new ChartValues<ObservableValue>(),
                LineSmoothness = 1,
                PointGeometrySize = 0,
                Fill = Brushes.Transparent,
                StrokeThickness = 2,
                PointForeground = Brushes.White,
                Stroke = Brushes.SkyBlue,
            };

            for (int i = 0; i < chartDataSource.Length; i++)
            {
                // Each price goes through RoundPrice before it becomes a double chart point.
                double value = (double)chartDataSource[i].RoundPrice();
                values.Values.Add(new ObservableValue(value));
            }

            chartView.AxisY.LabelFormatter = x => Tools.DecToUsd((decimal)x, false);
            // Assigning a new collection replaces the old line instead of adding to it.
            chartView.TheChart.Series = new SeriesCollection { values };
        }
    }
}
