/*
 * Draws a line chart of portfolio snapshots over time and shows a dashed crosshair and tooltip
 * that snap to the nearest snapshot as the mouse moves. Setting ChartDataSource to a
 * List<DbSnapshotEntry> runs the property-changed callback, which rebuilds four parallel arrays
 * (dates, crypto, cash, total) and redraws the whole plot. The mouse handlers only read those
 * arrays, so every index means the same snapshot in all four. _lastIndex remembers which snapshot
 * the crosshair is on, so the plot is re-rendered only when the nearest snapshot changes.
 */
using CryptoApp.Services.DataObjects;
using ScottPlot;
using ScottPlot.Plottables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CryptoApp.WPF.UserControls
{
    public partial class PortfolioHistoryChart : UserControl
    {
        public PortfolioHistoryChart()
        {
            InitializeComponent();
            TheChart.MouseMove += TheChart_MouseMove;
            TheChart.MouseLeave += TheChart_MouseLeave;
        }

        public object ChartDataSource
        {
            get { return GetValue(ChartDataSourceProperty); }
            set { SetValue(ChartDataSourceProperty, value); }
        }

        public static readonly DependencyProperty ChartDataSourceProperty =
            DependencyProperty.Register("ChartDataSource", typeof(object), typeof(PortfolioHistoryChart),
                new PropertyMetadata(PropertyChangedCallBack));

        /// <summary>
        /// Stays null until the first data set is drawn; the mouse handlers do nothing while it is
        /// null.
        /// </summary>
        private ScottPlot.Plottables.Crosshair? _crosshair;
        private double[]? _dates;
        private double[]? _cryptoValues;
        private double[]? _cashValues;
        private double[]? _totalValues;
        /// <summary>
        /// A value of -1 means no snapshot is shown, so the next mouse move always counts as a
        /// change.
        /// </summary>
        private int _lastIndex = -1;

        private static void PropertyChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as PortfolioHistoryChart;

            // A null value, any other type or an empty list returns early and leaves the previous
            // chart and cached arrays as they were.
            if (e.NewValue is not List<DbSnapshotEntry> snapshots || snapshots.Count == 0)
            {
                return;
            }

            // Snapshots with a zero or negative value are dropped here, so all four arrays are
            // built from the same filtered list and share indices.
            var validData = snapshots.Where(item => item.PortfolioValue > 0).ToList();

            if (validData.Count == 0)
            {
                return;
            }

            self._dates = validData.Select(item => item.Date.ToOADate()).ToArray();
            // The crypto part is derived as total minus cash, for example 10000 - 2500 = 7500.
            self._cryptoValues = validData.Select(item => (double)(item.PortfolioValue - item.TotalCash)).ToArray();
            self._cashValues = validData.Select(item => (double)item.TotalCash).ToArray();
            self._totalValues = validData.Select(item => (double)item.PortfolioValue).ToArray();
            // The indices change with new data, so the next mouse move must refill the tooltip.
            self._lastIndex = -1;

            var plot = self.TheChart.Plot;
            // This removes the old lines and the old crosshair before they are added again.
            plot.Clear();

            plot.FigureBackground.Color = Colors.Transparent;
            plot.DataBackground.Color = Colors.Transparent;
            plot.Legend.IsVisible = false;

            var totalLine = plot.Add.ScatterLine(self._dates, self._totalValues);
            totalLine.Color = Color.FromHex("#66BB6A");
            totalLine.LineWidth = 2;

            var cryptoLine = plot.Add.ScatterLine(self._dates, self._cryptoValues);
            cryptoLine.Color = Color.FromHex("#87CEEB");
            cryptoLine.LineWidth = 2;

            var cashLine = plot.Add.ScatterLine(self._dates, self._cashValues);
            cashLine.Color = Color.FromHex("#FFFF00");
            cashLine.LineWidth = 2;

            // The crosshair is created hidden at the origin and becomes visible only once the
            // mouse is over data.
            self._crosshair = plot.Add.Crosshair(0, 0);
            self._crosshair.IsVisible = false;
            self._crosshair.LineColor = Colors.Gray.WithAlpha(0.6);
            self._crosshair.LineWidth = 1;
            self._crosshair.LinePattern = LinePattern.Dashed;

            // The dates are stored as OLE Automation doubles, so the bottom axis needs date-time
            // ticks to label them.
            plot.Axes.DateTimeTicksBottom();

            plot.Axes.Left.TickLabelStyle.ForeColor = Colors.White;
            plot.Axes.Left.MajorTickStyle.Color = Colors.Gray;
            plot.Axes.Left.MinorTickStyle.Color = Colors.Gray.WithAlpha(0.5);
            plot.Axes.Left.FrameLineStyle.Color = Colors.Gray;

            plot.Axes.Bottom.TickLabelStyle.ForeColor = Colors.White;
            plot.Axes.Bottom.MajorTickStyle.Color = Colors.Gray.WithAlpha(0.5);
            plot.Axes.Bottom.FrameLineStyle.Color = Colors.Gray.WithAlpha(0.5);

            plot.Axes.Top.FrameLineStyle.Color = Colors.Gray.WithAlpha(0.3);
            plot.Axes.Right.FrameLineStyle.Color = Colors.Gray.WithAlpha(0.3);

            plot.Grid.MajorLineColor = Colors.Gray.WithAlpha(0.2);

            plot.Axes.Left.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic
            {
                LabelFormatter = (double val) =>
                {
                    if (val > 0)
                    {
                        // Labels are rounded to whole thousands, for example 12600 gives "$13k"
                        // and 400 gives "$0k"; zero or negative values give "0".
                        double thousands = Math.Round(val / 1000.0, 0);
                        return "$" + thousands.ToString() + "k";
                    }
                    return "0";
                }
            };

            plot.Axes.AutoScale();

            self.TheChart.Refresh();
        }

        private void TheChart_MouseMove(object sender, MouseEventArgs e)
        {
            if (_crosshair is null || _dates is null || _dates.Length == 0)
            {
                return;
            }

            var pos = e.GetPosition(TheChart);
            // WPF gives the position in device-independent units, but GetCoordinates expects
            // pixels, so it is scaled by DisplayScale.
            float x = (float)(pos.X * TheChart.DisplayScale);
            float y = (float)(pos.Y * TheChart.DisplayScale);

            var coords = TheChart.Plot.GetCoordinates(new ScottPlot.Pixel(x, y));

            // Only the X (date) coordinate picks the snapshot; the mouse height does not matter.
            int index = FindNearestIndex(coords.X);
            if (index < 0)
            {
                return;
            }

            bool indexChanged = index != _lastIndex;
            _lastIndex = index;

            // The crosshair and text are updated only when the snapshot changes, but the tooltip
            // below still moves on every event.
            if (indexChanged)
            {
                double snapDate = _dates[index];
                double snapTotal = _totalValues![index];

                _crosshair.Position = new Coordinates(snapDate, snapTotal);
                _crosshair.IsVisible = true;

                var dateTime = DateTime.FromOADate(snapDate);
                double cryptoVal = _cryptoValues![index];
                double cashVal = _cashValues![index];
                // For example, 7500 crypto of 10000 total gives 75.0%; the guard returns 0 instead
                // of dividing by zero.
                double cryptoPct = snapTotal > 0 ? (cryptoVal / snapTotal) * 100 : 0;
                double cashPct = snapTotal > 0 ? (cashVal / snapTotal) * 100 : 0;

                TbDate.Text = dateTime.ToString("dd.MM.yyyy");
                TbTotal.Text = $"Total: ${snapTotal:N0}";
                TbCrypto.Text = $"Cryptos: ${cryptoVal:N0} ({cryptoPct:F1}%)";
                TbCash.Text = $"Cash: ${cashVal:N0} ({cashPct:F1}%)";

                TheChart.Refresh();
            }

            TooltipBorder.Visibility = Visibility.Visible;
            // Measuring with unlimited space fills DesiredSize, so the tooltip can be placed
            // before layout runs.
            TooltipBorder.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));

            double tooltipWidth = TooltipBorder.DesiredSize.Width;
            double tooltipHeight = TooltipBorder.DesiredSize.Height;
            double chartWidth = TheChart.ActualWidth;
            double chartHeight = TheChart.ActualHeight;

            // The tooltip sits 15 right of and 10 below the cursor, and flips to the other side if
            // it would overflow. For example, with a 400 wide chart, a 150 wide tooltip and the
            // mouse at 300, 465 > 400, so X becomes 135.
            double tooltipX = pos.X + 15;
            if (tooltipX + tooltipWidth > chartWidth)
            {
                tooltipX = pos.X - tooltipWidth - 15;
            }

            double tooltipY = pos.Y + 10;
            if (tooltipY + tooltipHeight > chartHeight)
            {
                tooltipY = pos.Y - tooltipHeight - 10;
            }

            // If the flipped position is still off the top or left edge, it is clamped to 0.
            if (tooltipX < 0) tooltipX = 0;
            if (tooltipY < 0) tooltipY = 0;

            TooltipTranslate.X = tooltipX;
            TooltipTranslate.Y = tooltipY;
        }

        private void TheChart_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_crosshair is not null)
            {
                _crosshair.IsVisible = false;
                // Resetting the index makes the tooltip text refresh when the mouse comes back,
                // even over the same snapshot.
                _lastIndex = -1;
                TheChart.Refresh();
            }

            TooltipBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// This binary search finds the first date &gt;= target and then steps back one place if
        /// the earlier date is strictly closer. It needs _dates in ascending order. For example,
        /// with [1,3,7] and target 4, the search stops on 7, and 3 is closer, so it returns 1. On a
        /// tie the later date wins, and a target beyond the end gives the last index. It returns -1
        /// only when the array is empty.
        /// </summary>
        private int FindNearestIndex(double target)
        {
            if (_dates!.Length == 0)
            {
                return -1;
            }

            int left = 0;
            int right = _dates.Length - 1;

            while (left < right)
            {
                int mid = (left + right) / 2;
                if (_dates[mid] < target)
                {
                    left = mid + 1;
                }
                else
                {
                    right = mid;
                }
            }

            if (left > 0 && Math.Abs(_dates[left - 1] - target) < Math.Abs(_dates[left] - target))
            {
                left--;
            }

            return left;
        }
    }
}
