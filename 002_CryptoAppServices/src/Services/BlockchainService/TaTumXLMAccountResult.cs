/*
 * JSON shape of a Stellar account: a list of balances, each with an asset type, an optional asset
 * code and an amount.
 */
using System.Collections.Generic;

namespace CryptoApp.Services.Services.BlockchainService
{

    public class TaTumXLMAccountResult
    {
        public List<TatumXLMBalance> Balances { get; set; }
    }

    public class TatumXLMBalance
    {
        public string asset_type { get; set; }
        public string asset_code { get; set; }
        public double balance { get; set; }
    }
}
