/*
 * Contract for loading blockchain asset records for the given public-key entries, narrowed by an
 * asset filter array.
 */
using CryptoApp.Services.DataObjects;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CryptoApp.Services.Interfaces;
public interface IBlockchainsService
{
    Task<List<DbBlockchainAsset>> LoadBlockchainAssets(string[] assetFilter, List<DbPublicKeyEntry> publicKeyEntries);
}
