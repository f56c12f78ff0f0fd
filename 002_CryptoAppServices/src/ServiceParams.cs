/*
 * Defines two shared constants: the portfolio configuration list name and the server base URL.
 */
namespace CryptoApp.Services
{
    public class ServiceParams
    {
        public const string DBListFileName = "PortfolioConfig";
        public const string TaltelinServerBaseUrl = "https://api.portfolio-server.example/";
    }
}
