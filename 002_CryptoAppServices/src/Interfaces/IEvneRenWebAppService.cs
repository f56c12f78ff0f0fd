/*
 * Contract covering blockchain assets, transactions and xpub addresses per public key, global data
 * and coin lists, search, an AI portfolio review, an update check, and email or Google login and
 * registration.
 */
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Services;
using System.Collections.Generic;
using System.Threading.Tasks;
using static CryptoApp.Services.Services.EvneRenWebAppService;

namespace CryptoApp.Services.Interfaces;
public interface IEvneRenWebAppService
{
    Task<List<DbBlockchainAsset>> LoadBlockchainAssets(DbPublicKeyEntry publicKeyEntry);
    /// <summary>
    /// The caller chooses T, and the result may be null.
    /// </summary>
    Task<T?> LoadTransactions<T>(DbPublicKeyEntry publicKeyEntry);
    Task<List<DbBlockchainAsset>> LoadXpubAddresses(DbPublicKeyEntry publicKeyEntry);
    Task<GlobalData> GetGlobalData();
    Task<List<CoinList>> GetCoinList();
    Task<AskAiAgentOutput?> AskAIAgentToReviewPortfolio(AskAiAgentInput input);
    Task<bool> CheckIfMustUpdate(string appName, string version);
    Task<List<SearchCoin>> Search(string search);
    Task<LoginResult> LoginUser(string email, string password);
    Task<RegisterResult> RegisterUser(string email, string password);
    Task<LoginResult> GoogleLogin(string code);
}
