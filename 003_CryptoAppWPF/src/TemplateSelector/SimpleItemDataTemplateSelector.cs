/*
 * Picks a template for a SimpleItemViewModel from its Style string: "Title", "Warning" and
 * "StakedHex" each get their own template. Any other style, a null style, or an item of another
 * type gets NormalTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using CryptoApp.Core.ViewModels.ObjectViewModel;


namespace CryptoApp.WPF.TemplateSelector
{
    public class SimpleItemDataTemplateSelector : DataTemplateSelector
    {
       
            /// <summary>
            /// The four templates are set where the selector is declared; any one left unset yields
            /// a null template for its case.
            /// </summary>
            public DataTemplate NormalTemplate { get; set; }
            public DataTemplate TitleTemplate { get; set; }

            public DataTemplate WarningTemplate { get; set; }
            public DataTemplate StakedHexTemplate { get; set; }

            public override DataTemplate SelectTemplate(object item, DependencyObject container)
            {
                if(item is SimpleItemViewModel)
                {
                    SimpleItemViewModel simpleItem = item as SimpleItemViewModel;
                    // Comparisons are exact and case-sensitive, so "title" falls through to
                    // NormalTemplate.
                    if(simpleItem.Style == "Title")
                    {
                        return TitleTemplate;
                    }
                    if(simpleItem.Style == "Warning")
                    {
                        return WarningTemplate;
                    }
                    if(simpleItem.Style == "StakedHex")
                    {
                        return StakedHexTemplate;
                    }
                }
                return NormalTemplate;
            }
        
    }
}
