/*
 * Holds six lists of portfolio records (blockchain, exchange and user-added assets, historic and
 * pending orders, asset targets) that are set only while the object is being initialised.
 */
using CryptoApp.Services.DataObjects;

namespace CryptoApp.Core.ViewModels.ObjectViewModel;

/// <summary>
/// Preloaded portfolio data.
/// </summary>
public class PortfolioLoadSnapshot
{
    public List<DbBlockchainAsset> BlockchainAssets { get; init; }
    public List<DbExchangeAsset> ExchangeAssets { get; init; }
    public List<DbUserAddedAsset> UserAddedAssets { get; init; }
    public List<DbHistoricOrder> HistoricOrders { get; init; }
    public List<DbPendingOrder> PendingOrders { get; init; }
    public List<DbAssetTarget> AssetTargets { get; init; }
}
