/*
 * Request and response shapes for the AI portfolio review: the input adds portfolio data to the
 * inherited machine name, and the output holds an answer or an error.
 */
using CryptoApp.Services.DataObjects;

namespace CryptoApp.Services.Services
{
    public class EvneRenWebAppInput
    {
        public string UserMachineName { get; set; }
    }

    public class AskAiAgentInput : EvneRenWebAppInput
    {
        public PortfolioData Portfolio { get; set; }
    }

    public class AskAiAgentOutput
    {
        public string ErrorMessage { get; set; }
        public string Message { get; set; }
    }
}
