/*
 * WPF control that plots margin history as two lines, account equity and required equity, whenever
 * a list of DbMarginSnapshot is assigned to SnapshotsSource. The static change callback does all
 * the work. For short or missing data it hides the chart and shows an empty message; otherwise it
 * builds fresh series, sets axis label formatters and replaces the chart's series wholesale.
 * Because the callback fires only when the property receives a different value, adding items to
 * the same list instance does not redraw the chart.
 */
using CryptoApp.Services.DataObjects;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Interaction logic for MarginHistoryChart.xaml
    /// </summary>
    public partial class MarginHistoryChart : UserControl
    {
        public static readonly DependencyProperty SnapshotsSourceProperty = DependencyProperty.Register(
                "SnapshotsSource",
                typeof(List<DbMarginSnapshot>),
                typeof(MarginHistoryChart),
                new PropertyMetadata(new PropertyChangedCallback(PropertyChangedCallBack)));

        public List<DbMarginSnapshot> SnapshotsSource
        {
            get { return (List<DbMarginSnapshot>)GetValue(SnapshotsSourceProperty); }
            set { SetValue(SnapshotsSourceProperty, value); }
        }

        public MarginHistoryChart()
        {
            InitializeComponent();
        }

        private static void PropertyChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MarginHistoryChart control = d as MarginHistoryChart;
            List<DbMarginSnapshot> snapshots = e.NewValue as List<DbMarginSnapshot>;

            // A line needs two points, so null, empty or one-snapshot lists show the empty message
            // instead of the chart.
            if (snapshots == null || snapshots.Count < 2)
            {
                control.TheChart.Visibility = Visibility.Collapsed;
                control.EmptyMessage.Visibility = Visibility.Visible;
                return;
            }

            control.TheChart.Visibility = Visibility.Visible;
            control.EmptyMessage.Visibility = Visibility.Collapsed;

            var equitySeries = new LineSeries
            {
                Title = "Equity",
                Values = new ChartValues<DateTimePoint>(),
                Fill = System.Windows.Media.Brushes.Transparent,
                Stroke = System.Windows.Media.Brushes.MediumSeaGreen,
                PointGeometry = null,
                StrokeThickness = 2
            };

            var requiredSeries = new LineSeries
            {
                Title = "Required equity",
                Values = new ChartValues<DateTimePoint>(),
                Fill = System.Windows.Media.Brushes.Transparent,
                Stroke = System.Windows.Media.Brushes.IndianRed,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 4 },
                PointGeometry = null,
                StrokeThickness = 1
            };

            // Both series take one point per snapshot in list order, at the record date converted
            // to local time, so the two lines share identical X values.
            foreach (var snapshot in snapshots)
            {
                equitySeries.Values.Add(new DateTimePoint(snapshot.RecordDate.ToLocalTime(), (double)snapshot.Equity));
                requiredSeries.Values.Add(new DateTimePoint(snapshot.RecordDate.ToLocalTime(), (double)snapshot.RequiredEquity));
            }

            control.AxisX.LabelFormatter = val =>
            {
                // The test is negated so that NaN, which fails every comparison, also returns "0"
                // along with zero or negative tick values.
                if (!(val > DateTime.MinValue.Ticks)) return "0";
                return new DateTime((long)val).ToString("dd MMM");
            };

            // Values are rounded to whole dollars with group separators, so 12345.6 shows as
            // $12,346 under a culture that uses commas.
            control.AxisY.LabelFormatter = val => "$" + Math.Round(val).ToString("N0");

            control.AxisY.MinValue = 0;  // ← force bottom at zero

            control.TheChart.Series = new SeriesCollection { equitySeries, requiredSeries };
        }
    }
}
