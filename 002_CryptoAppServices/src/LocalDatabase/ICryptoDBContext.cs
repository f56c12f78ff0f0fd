/*
 * Surface of the app's Entity Framework Core database: one DbSet per stored record kind, including
 * the CacheEntries used by DatabaseCacheStrategy. It also exposes the database file path and
 * folder, and operations to save, roll back and check for unsaved changes.
 */
using CryptoApp.Services.DataObjects;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;

namespace CryptoApp.Services.LocalDatabase;
public interface ICryptoDBContext
{
    DbSet<DbBlockchainAsset> BlockchainAssets { get; set; }
    DbSet<DbBlockchainConnection> BlockchainConnections { get; set; }
    /// <summary>
    /// These are read-only here; only the DbSets have setters.
    /// </summary>
    string DbPath { get; }
    string DbFolder { get; }
    DbSet<DbExchangeAsset> ExchangeAssets { get; set; }
    DbSet<DbExchangeConnection> ExchangeConnections { get; set; }
    DbSet<DbHistoricOrder> HistoricOrders { get; set; }
    DbSet<DbPendingOrder> PendingOrders { get; set; }
    DbSet<DbPublicKeyEntry> PublicKeyEntries { get; set; }
    DbSet<DbSnapshotEntry> SnapshotEntries { get; set; }
    DbSet<DbTrackedAsset> TrackedAssets { get; set; }
    DbSet<DbUserAddedAsset> UserAddedAssets { get; set; }
    DbSet<DbAssetTarget> AssetTargets { get; set; }
    DbSet<DbUserData> UserDatas { get; set; }
    DbSet<DbBankTransaction> BankTransactions { get; set; }
    DbSet<DbBankCsvProfile> BankCsvProfiles { get; set; }
    DbSet<DbBankTransactionCategory> BankTransactionCategories { get; set; }
    DbSet<DbCoinHistoryEntry> CoinHistoryEntries { get; set; }
    DbSet<DbCacheEntry> CacheEntries { get; set; }
    DbSet<DbMarginSnapshot> MarginSnapshots { get; set; }

    void RollBack();
    /// <summary>
    /// The interface does not extend IDisposable, so a using statement cannot dispose it through
    /// this type, and Dispose must be called directly.
    /// </summary>
    void Dispose();
    int SaveChanges();
    bool HasUnsavedChanges();
    /// <summary>
    /// Returns the recorded changes for the coin with this CoinGecko id.
    /// </summary>
    List<AssetChange> GetCoinChangesForCrypto(string coingeckoApiId);
}
