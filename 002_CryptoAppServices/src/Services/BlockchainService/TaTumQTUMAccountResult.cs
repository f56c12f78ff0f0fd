/*
 * Shape of the QTUM balance JSON; QTUMService reads only balance.
 */
using System.Collections.Generic;

namespace CryptoApp.Services.Services.BlockchainService
{
    public class TaTumQTUMAccountResult
    {
        public List<string> transactions { get; set; }
        public double balance { get; set; }
        public string addrStr { get; set; }
    }
}
