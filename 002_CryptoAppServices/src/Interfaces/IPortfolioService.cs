using CryptoApp.Services.DataObjects;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CryptoApp.Services.Interfaces
{
    public interface IPortfolioService
    {
        /// <summary>Erstellt oder aktualisiert ein Portfolio</summary>
        Task<DbCryptoPortfolio> UpsertPortfolio(DbCryptoPortfolio portfolio);

        /// <summary>Gibt alle Portfolios zurück</summary>
        Task<List<DbCryptoPortfolio>> GetPortfolios();

        /// <summary>
        /// Returns whether a portfolio with that id was deleted.
        /// </summary>
        Task<bool> DeletePortfolio(int id);
        /// <summary>Gibt alle Assets eines Portfolios zurück</summary>
        Task<List<DbCryptoAsset>> GetAssets(int portfolioId);

        /// <summary>Erstellt oder aktualisiert ein Asset in einem Portfolio</summary>
        Task<DbCryptoAsset> UpsertAsset(DbCryptoAsset asset);
        /// <summary>
        /// Returns whether an asset with that id was deleted.
        /// </summary>
        Task<bool> DeleteAsset(int id);

        /// <summary>
        /// Looks up one asset by its id.
        /// </summary>
        Task<DbCryptoAsset> GetAssetByIdAsync(int value);
    }
}
