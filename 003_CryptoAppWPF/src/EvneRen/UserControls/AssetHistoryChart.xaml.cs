/*
 * Draws an asset's price history with LiveCharts, plus flat reference lines for average entry,
 * average exit and break-even prices. Setting ChartDataSource fires the static change callback.
 * The callback turns each price entry (Unix milliseconds, price) into a UTC point and tracks the
 * lowest and highest rounded price. It then spans each reference value from the first to the last
 * timestamp. A reference line is added only when its value lies strictly inside the price range,
 * and the Y axis is pinned to the lowest price.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CryptoApp.Core.ViewModels.ObjectViewModel;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using Brushes = System.Windows.Media.Brushes;
using CryptoApp.Services;
using UserControl = System.Windows.Controls.UserControl;

namespace EvneRen.UserControls
{
	/// <summary>
	/// Interaction logic for AssetHistoryChart.xaml.
	/// </summary>
	public partial class AssetHistoryChart : UserControl
	{
		/// <summary>
		/// The change callback means each new ChartDataSource value rebuilds the chart's series and
		/// axes.
		/// </summary>
		public static readonly DependencyProperty ChartDataSourceProperty = DependencyProperty.Register(
			"ChartDataSource", typeof(AssetChartData), typeof(AssetHistoryChart),
			new PropertyMetadata(PropertyChangedCallBack));

		public AssetHistoryChart()
		{
			InitializeComponent();
		}

		public AssetChartData? ChartDataSource
		{
			get => (AssetChartData)GetValue(ChartDataSourceProperty);
			set => SetValue(ChartDataSourceProperty, value);
		}

		private static void PropertyChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			AssetHistoryChart? ahc = d as AssetHistoryChart;
			// A null value or missing or empty Prices leaves the chart as it was, so the previous
			// series stay visible.
			if (e.NewValue is not AssetChartData assetChartData || assetChartData.Prices == null || assetChartData.Prices.Length == 0)
				return;

			//Price line info
			var priceLineSeries = new LineSeries
			{
				Title = "Price",
				Values = new ChartValues<DateTimePoint>(),
				Fill = Brushes.Transparent,
				Foreground = Brushes.SkyBlue,
				Stroke = Brushes.SkyBlue,
				PointGeometry = null,
				StrokeThickness = 2,
			};

			//Average entry price info
			var avgPriceEntryLineSeries = new LineSeries
			{
				Title = "AvgPriceEntry",
				Values = new ChartValues<DateTimePoint>(),
				Fill = Brushes.Transparent,
				Foreground = Brushes.Green,
				StrokeDashArray = new DoubleCollection {4},
				Stroke = Brushes.Green,
				PointGeometry = null,
				StrokeThickness = 1,
			};

			var avgPriceExitLineSeries = new LineSeries
			{
				Title = "avgPriceExit",
				Values = new ChartValues<DateTimePoint>(),
				Fill = Brushes.Transparent,
				Foreground = Brushes.Red,
				StrokeDashArray = new DoubleCollection {4},
				Stroke = Brushes.Red,
				PointGeometry = null,
				StrokeThickness = 1,
			};

			var breakEvenPriceLineSeries = new LineSeries
			{
				Title = "BreakEvenPrice",
				Values = new ChartValues<DateTimePoint>(),
				Fill = Brushes.Transparent,
				Foreground = Brushes.DarkGray,
				Stroke = Brushes.DarkGray,
				PointGeometry = null,
				StrokeThickness = 2,
			};

			// Zero means "not set yet" for lowestPrice, so the first price always replaces it.
			double highestPrice = 0;
			double lowestPrice = 0;
			foreach (var price in assetChartData.Prices) {
				// Element 0 holds Unix milliseconds; taking UtcDateTime keeps every X value in
				// UTC.
				DateTimeOffset dateTime = DateTimeOffset.FromUnixTimeMilliseconds((long)price[0]!);
				DateTime date = dateTime.UtcDateTime;
				// The range is built from rounded prices, so the range checks below compare
				// against what is actually plotted.
				double closePrice = (double)Tools.RoundPrice(price[1]!.Value);
				if (closePrice > highestPrice)
					highestPrice = closePrice;

				// Example: prices 5, 3, 8 give lowestPrice 5 (replacing the initial 0), then 3,
				// then still 3, and highestPrice 8.
				if (closePrice < lowestPrice || lowestPrice == 0)
					lowestPrice = closePrice;

				priceLineSeries.Values.Add(new DateTimePoint(date, closePrice));
			}

			// Prices holds at least one entry here, so FirstOrDefault and LastOrDefault are not null.
			var firstDate = DateTimeOffset.FromUnixTimeMilliseconds((long)assetChartData.Prices.FirstOrDefault()![0]!);
			var firstDateUtc = firstDate.UtcDateTime;
			var lastDate = DateTimeOffset.FromUnixTimeMilliseconds((long)assetChartData.Prices.LastOrDefault()![0]!);
			var lastDateUtc = lastDate.UtcDateTime;

			// Each reference line is two points with the same value at the first and last
			// timestamps, which draws a horizontal line across the whole price span.
			avgPriceEntryLineSeries.Values.Add(new DateTimePoint(firstDateUtc,
				(double)assetChartData.AvgPriceIn));
			avgPriceEntryLineSeries.Values.Add(new DateTimePoint(lastDateUtc,
				(double)assetChartData.AvgPriceIn));

			avgPriceExitLineSeries.Values.Add(new DateTimePoint(firstDateUtc,
				(double)assetChartData.AvgPriceOut));
			avgPriceExitLineSeries.Values.Add(new DateTimePoint(lastDateUtc,
				(double)assetChartData.AvgPriceOut));

			breakEvenPriceLineSeries.Values.Add(new DateTimePoint(firstDateUtc,
				(double)assetChartData.BreakEvenPrice));
			breakEvenPriceLineSeries.Values.Add(new DateTimePoint(lastDateUtc,
				(double)assetChartData.BreakEvenPrice));


			//Update ui
			ahc.ChartToolTip.AvgPriceIn = (double)assetChartData.AvgPriceIn;
			ahc.ChartToolTip.AvgPriceOut = (double)assetChartData.AvgPriceOut;
			ahc.ChartToolTip.BreakEvenPrice = (double)assetChartData.BreakEvenPrice;

			// DateTimePoint plots X as DateTime ticks, so the formatter rebuilds a DateTime from
			// the tick count; values at or below zero ticks show as "0".
			ahc.AxisX.LabelFormatter = val =>
				val > DateTime.MinValue.Ticks ? new DateTime((long)val).ToString("MMM y") : "0";

			var seriesCollection = new SeriesCollection
			{
				priceLineSeries
			};

			// The comparisons are strict, so a value equal to or outside the plotted min/max is
			// omitted. With prices 3..8, AvgPriceIn 10 or 3 hides the entry line, while 5 shows
			// it.
			if (assetChartData.AvgPriceIn < (decimal)highestPrice && assetChartData.AvgPriceIn > (decimal)lowestPrice)
				seriesCollection.Add(avgPriceEntryLineSeries);

			if (assetChartData.AvgPriceOut < (decimal)highestPrice &&
				assetChartData.AvgPriceOut > (decimal)lowestPrice)
				seriesCollection.Add(avgPriceExitLineSeries);

			if (assetChartData.BreakEvenPrice < (decimal)highestPrice &&
				assetChartData.BreakEvenPrice > (decimal)lowestPrice)
				seriesCollection.Add(breakEvenPriceLineSeries);

			// Assigning a new collection replaces every series from the previous data source.
			ahc.TheChart.Series = seriesCollection;

			// Sets the bottom of the Y axis to the lowest plotted price.
			ahc.AxisY.MinValue = lowestPrice;
			// Non-positive values label as "0"; other values get a dollar sign and the same
			// rounding as the plotted prices.
			ahc.AxisY.LabelFormatter = val => val > 0 ? "$" + Tools.RoundPrice((decimal)val) : "0";
		}
	}
}
