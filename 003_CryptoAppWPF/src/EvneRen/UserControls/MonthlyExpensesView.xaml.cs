/*
 * Builds an income and expense column chart whenever the DataContext becomes a List of
 * TransactionsByMonth; any other DataContext leaves the chart as it was. Each month adds one
 * column to each series and one X-axis label, in list order.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;

namespace EvneRen.UserControls
{
	/// <summary>
	/// Interaction logic for MonthlyExpensesView.xaml.
	/// </summary>
	public partial class MonthlyExpensesView : UserControl
	{
		public MonthlyExpensesView()
		{
			InitializeComponent();
			DataContextChanged += MonthlyExpensesView_DataContextChanged;
		}

		private void MonthlyExpensesView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (DataContext is not List<TransactionsByMonth> transactionsMonthList)
				return;

			List<string> formatedLabels = new List<string>();
			SeriesCollection seriesCollection = new SeriesCollection
			{
				new ColumnSeries
				{
					DataLabels = true,
					LabelPoint = point => "-" + point.Y + "€",
					Values = new ChartValues<ObservableValue>(),
					Fill = new SolidColorBrush(Colors.Red),
					Title = "Expense"
				},
				new ColumnSeries
				{
					DataLabels = true,
					LabelPoint = point => point.Y + "€",
					Values = new ChartValues<ObservableValue>(),
					Fill = new SolidColorBrush(Colors.Green),
					Title = "Income"
				}
			};

			foreach (var expenseMonthItem in transactionsMonthList)
			{
				// Both totals are stored as absolute values, and the expense label adds the minus
				// sign, so a TotalExpense of -120 displays as "-120€".
				seriesCollection[0].Values.Add(new ObservableValue
						(Math.Abs((double)expenseMonthItem.TotalExpense)));
				seriesCollection[1].Values.Add(new ObservableValue
						(Math.Abs((double)expenseMonthItem.TotalIncome)));

				formatedLabels.Add(expenseMonthItem.FormatedMonth);
			}

			chart.Series = seriesCollection;
			// Labels line up with columns by index because the same loop filled both lists.
			xAxis.Labels = formatedLabels;
		}
	}
}
