/*
 * Contract for loading assets from Binance, Bitfinex, Kraken, Kraken futures and MEXC using an API
 * key and secret. The Load…Assets methods return only a nullable CryptoExchange.Net Error. The
 * loaded data can therefore reach callers only through state such as the four read-only lists.
 */
using Bitfinex.Net.Objects.Models;
using CryptoApp.Services.DataObjects;
using CryptoExchange.Net.Objects;
using Kraken.Net.Objects.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CryptoApp.Services.Interfaces;

public interface IExchangesService
{
    IReadOnlyList<DbExchangeAsset> Assets { get; }
    IReadOnlyList<DbHistoricOrder> HistoricOrders { get; }
    IReadOnlyList<DbPendingOrder> PendingOrders { get; }
    IReadOnlyList<DbMarginPosition> BitfinexMarginPositions { get; }

    Task<Error?> LoadBinanceAssets(string key, string secret);
    Task<Error?> LoadBitfinexAssets(string key, string secret);
    Task<Error?> LoadKrakenAssets(string key, string secret);
    Task<Error?> LoadKrakenFuturAssets(string key, string secret);
    Task<Error?> LoadMexcAssets(string key, string secret);
    /// <summary>
    /// Ledger, movement and margin data are returned directly rather than through the shared lists.
    /// </summary>
    Task<List<KrakenLedgerEntry>> LoadKrakenLedger(string key, string secret);
    Task<List<BitfinexMovement>> LoadBitfinexMovement(string key, string secret);
    Task<BitfinexMarginStats> LoadBitfinexMarginStats(string key, string secret, IEnumerable<string> openSymbols);
    void ClearData();
}
