/*
 * Chooses the movements template for a wallet row from its type and source name: exchange
 * connections by exchange name, and public key entries by blockchain. Any item that matches no
 * case, including an unknown exchange or chain, gets NormalTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using CryptoApp.Services.DataObjects;

namespace CryptoApp.WPF.TemplateSelector
{


    internal class MovementsTemplateSelector : DataTemplateSelector
    {

        /// <summary>
        /// These templates are assigned from outside the class; any one left unset makes
        /// SelectTemplate return null for its case.
        /// </summary>
        public DataTemplate NormalTemplate { get; set; }
        public DataTemplate BitfinexTemplate { get; set; }
        public DataTemplate KrakenTemplate { get; set; }
        public DataTemplate BitcoinTemplate { get; set; }
        public DataTemplate EthereumTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Name and blockchain comparisons are exact and case-sensitive.
            if(item is DbExchangeConnection)
            {
                DbExchangeConnection connection = item as DbExchangeConnection;
                if (connection.Name == "Bitfinex")
                {
                    return BitfinexTemplate;
                }

                if (connection.Name == "Kraken")
                {
                    return KrakenTemplate;
                }
            }

            if(item is DbPublicKeyEntry) 
            {
                DbPublicKeyEntry publicKey = item as DbPublicKeyEntry;
                if (publicKey.Blockchain == "bitcoin")
                {
                    return BitcoinTemplate;
                }

                // These four chains share one template: ethereum, polygon, arbitrum and pulsechain
                // all map to EthereumTemplate.
                if (publicKey.Blockchain == "ethereum" || publicKey.Blockchain == "polygon" || publicKey.Blockchain == "arbitrum" || publicKey.Blockchain == "pulsechain")
                {
                    return EthereumTemplate;
                }

            }
            return NormalTemplate;
        }
    }


}
