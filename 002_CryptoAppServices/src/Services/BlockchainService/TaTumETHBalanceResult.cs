/*
 * Classes for two Ethereum balance replies: a numeric balance, and a string result from a JSON-RPC
 * call.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Message;
using System.Net.Http;
using System.Text.Json;

namespace CryptoApp.Services.Services.BlockchainService
{
    public class TaTumETHBalanceResult
    {
        public double balance { get; set; }
    }

    public class TaTumRpcETHGetBalanceResult
    {
        public string result { get; set; }
    }

}
