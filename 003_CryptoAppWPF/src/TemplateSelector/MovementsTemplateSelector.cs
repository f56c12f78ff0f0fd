using System.Windows;
using System.Windows.Controls;
using CryptoApp.Services.DataObjects;

namespace CryptoApp.WPF.TemplateSelector
{


    /// <summary>
    /// Picks the detail template from the exchange name or blockchain of the item; names must match
    /// case exactly.
    /// </summary>
    internal class MovementsTemplateSelector : DataTemplateSelector
    {

        public DataTemplate NormalTemplate { get; set; }
        public DataTemplate BitfinexTemplate { get; set; }
        public DataTemplate KrakenTemplate { get; set; }
        public DataTemplate BitcoinTemplate { get; set; }
        public DataTemplate EthereumTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if(item is DbExchangeConnection)
            {
                DbExchangeConnection tmp = item as DbExchangeConnection;
                if (tmp.Name == "Bitfinex")
                {
                    return BitfinexTemplate;
                }

                if (tmp.Name == "Kraken")
                {
                    return KrakenTemplate;
                }
            }

            if(item is DbPublicKeyEntry) 
            {
                DbPublicKeyEntry tmp = item as DbPublicKeyEntry;
                if (tmp.Blockchain == "bitcoin")
                {
                    return BitcoinTemplate;
                }

                // These chains share the Ethereum template; any other blockchain falls back to the
                // normal template.
                if (tmp.Blockchain == "ethereum" || tmp.Blockchain == "polygon" || tmp.Blockchain == "arbitrum" || tmp.Blockchain == "pulsechain")
                {
                    return EthereumTemplate;
                }

            }
            return NormalTemplate;
        }
    }


}
