/*
 * Contract for loading Uniswap V3 transactions for an address; HistoricOrders is a
 * BlockingCollection, which is safe for concurrent adds and takes.
 */
using CryptoApp.Services.DataObjects;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace CryptoApp.Services.Interfaces;
public interface IUniswapService
{
    BlockingCollection<DbHistoricOrder> HistoricOrders { get; }

    Task LoadUniswapV3Transactions(string addr);
}
