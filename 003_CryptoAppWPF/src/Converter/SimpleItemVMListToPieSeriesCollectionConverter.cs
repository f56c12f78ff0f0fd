/*
 * Turns a bound sequence of SimpleItemViewModel objects into a LiveCharts SeriesCollection for a
 * pie chart, with one single-slice PieSeries per item. The converter parameter chooses each slice
 * label: a non-empty parameter becomes a prefix before the slice value, otherwise the item name is
 * shown. A mapper registered for the type makes LiveCharts read each item's ValueNumeric as the
 * slice size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using CryptoApp.Core.ViewModels.ObjectViewModel;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;

namespace CryptoApp.WPF.Converter
{
    public class SimpleItemVMListToPieSeriesCollectionConverter : IValueConverter

    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {           
            // A null value or a value of another type leaves the list null, so an empty collection
            // is returned.
            var simpleItemList = value as IEnumerable<SimpleItemViewModel>;

            SeriesCollection seriesCollection = new();

            if (simpleItemList is not null)
            {
                foreach (var item in simpleItemList)
                {
                    PieSeries pieSerie = new()
                    {
                        Title = item.Name,
                        Values = new ChartValues<SimpleItemViewModel>
                        {
                            item
                        },
                        DataLabels = true,
                        StrokeThickness = 2,
                        Stroke = App.Current.Resources["BoxBackGround"] as SolidColorBrush
                    };


                    if (parameter is not null && !string.IsNullOrEmpty(parameter.ToString()))
                    {
                        // Example: a parameter of "$ " and a Y of 12.5 give the label "$ 12.5".
                        pieSerie.LabelPoint = chartPoint => string.Format(parameter.ToString() + "{0}", chartPoint.Y);
                    }
                    else
                    {
                        pieSerie.LabelPoint = chartPoint => string.Format("{0}", item.Name);
                    }

                    seriesCollection.Add(pieSerie);
                }

                // Registers the mapping LiveCharts uses for SimpleItemViewModel values: X is the
                // point's index and Y is ValueNumeric converted to double.
                Charting.For<SimpleItemViewModel>(
                Mappers.Xy<SimpleItemViewModel>()
                    .X((value, index) => index)
                    .Y(value => (double)value.ValueNumeric));
            }

            return seriesCollection;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way conversion is supported.
            throw new NotImplementedException();
        }
    }

    
}
