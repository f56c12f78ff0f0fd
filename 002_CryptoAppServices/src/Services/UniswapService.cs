using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using CryptoApp.Services.Services;

/// <summary>
/// All classes to read historic data from uniswapv3 on ethereum
/// </summary>

namespace CryptoApp.Services.Services
{
    public class UniswapService : ServiceBase, IUniswapService
    {
        private readonly string apiKey;
        // we are using concurrent collection to be able to properly TAKE from the collection, so when we take it no one other can
        private BlockingCollection<DbHistoricOrder> historicOrders = new();
        public UniswapService(string apiKey, HttpClient client) : base(client)
        {
            this.apiKey = apiKey;
        }
        public BlockingCollection<DbHistoricOrder> HistoricOrders { get => historicOrders; }

        // Uniswap is always a market order, and the timestamp is the responsibility of the exchange not of the user
        /// <summary>
        /// Load uniswap V3 Transactions, need api key to the Graphql node
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        public async Task LoadUniswapV3Transactions(string addr)
        {
            try {
                // url ex for graphql -> "https://gateway.thegraph.com/api/[api-key]/subgraphs/id/ELUcwgpm14LKPLrBRuVvPvNKHQ9HvwmtKgKSH6123cr7";
                var graphQLClient = new GraphQLHttpClient(new GraphQLHttpClientOptions
                {
                    EndPoint = new Uri($"https://gateway.thegraph.com/api/{apiKey}/subgraphs/id/ELUcwgpm14LKPLrBRuVvPvNKHQ9HvwmtKgKSH6123cr7")
                }, new NewtonsoftJsonSerializer(), httpClient);



                // request swaps here
                var escapedAddr = addr?.Replace("\\", "\\\\").Replace("\"", "\\\"");
                // Swaps come in pages of 1000 ordered by id; each page asks for the ids after the
                // last one read, until a page comes back short.
                string lastId = "";
                GraphQLResponse<SwapsV3Data> response;
                do
                {
                    var swapsv3query = $@"
                        {{
                          swaps(first: 1000, orderBy: id, where: {{ from: ""{escapedAddr}"", id_gt: ""{lastId}"" }}) {{
                            id
                           timestamp
                            hash
                            pool
                            {{
                              symbol
                              name
                              fees
                              {{
                                feePercentage
                              }}
                            }}
                            to
                            from
                            amountIn
                            amountOut
                            tokenIn
                            {{
                              symbol
                              name
                              id
                              decimals
                            }}
                            tokenOut
                            {{
                              symbol
                              name
                              id
                              decimals
                            }}
    
                          }}
                        }}
                    ";
                    WeakReferenceMessenger.Default.Send(new UserMessage("Loading uniswap V3 swaps for " + addr));
                    response = await graphQLClient.SendQueryAsync<SwapsV3Data>(new GraphQLRequest(swapsv3query));
                    if (response != null  && response.Data != null)
                    {
                        // A null Swaps list throws here and is reported through the error message
                        // below, as are null tokens or pools.
                        foreach (var swap in response.Data.Swaps)
                        {
                            DbHistoricOrder newHisto = new();
                            newHisto.Symbol = swap.TokenIn.Symbol + swap.TokenOut.Symbol;
                            // FirstOrDefault on an empty fee list returns null and the property access
                            // then throws, failing the whole load.
                            newHisto.fees = swap.Pool.Fees.FirstOrDefault().FeePercentage;
                            // Price is input per unit of output after scaling both by their token
                            // decimals, e.g. 2000 units in with 6 decimals for 1 unit out with 18
                            // decimals gives 2000; a zero output amount throws. A sell turns it into
                            // output per unit of input below.
                            newHisto.AvgExecutedPrice = (swap.AmountIn / (decimal)Math.Pow(10, swap.TokenIn.Decimals)) / (swap.AmountOut / (decimal)Math.Pow(10, swap.TokenOut.Decimals));
                            newHisto.Context = "Exchange";
                            newHisto.Exchange = "UniswapV3";
                            // OrderType is always market for swap
                            newHisto.OrderType = "Market";
                            // The subgraph returns timestamps as strings of Unix seconds; a
                            // non-numeric value throws.
                            DateTimeOffset dto = DateTimeOffset.FromUnixTimeSeconds(long.Parse(swap.Timestamp));
                            newHisto.ExecutedTime = dto.LocalDateTime;
                            // Spending a stablecoin or fiat token buys the output token, so its pair is
                            // built as out/in and the direction check below returns "Buy"; any other
                            // swap sells its input token.
                            bool spendsUsd = Tools.StableCoinList.Contains(swap.TokenIn.Symbol.ToLower()) || Tools.FiatList.Contains(swap.TokenIn.Symbol.ToLower());
                            newHisto.Direction = ReturnDirection(spendsUsd ? swap.TokenOut.Symbol + "/" + swap.TokenIn.Symbol : swap.TokenIn.Symbol + "/" + swap.TokenOut.Symbol, swap.TokenIn.Symbol, swap.TokenOut.Symbol);
                            if (newHisto.Direction == "Sell")
                            {
                                newHisto.ExecutedAmount = (swap.AmountIn / (decimal)Math.Pow(10, swap.TokenIn.Decimals));
                                newHisto.AvgExecutedPrice = (swap.AmountOut / (decimal)Math.Pow(10, swap.TokenOut.Decimals)) / newHisto.ExecutedAmount;
                                // Only stablecoin or fiat proceeds get a dollar value; any other
                                // output token records 0.
                                newHisto.UsdChange = ConvertTokenValueToUsd((swap.AmountOut / (decimal)Math.Pow(10, swap.TokenOut.Decimals)), swap.TokenOut.Symbol);
                            }
                            if (newHisto.Direction == "Buy")
                            {
                                newHisto.ExecutedAmount = (swap.AmountOut / (decimal)Math.Pow(10, swap.TokenOut.Decimals));
                                // The spent amount is negated so buys reduce the dollar balance while
                                // sells add to it.
                                newHisto.UsdChange = -ConvertTokenValueToUsd((swap.AmountIn / (decimal)Math.Pow(10, swap.TokenIn.Decimals)), swap.TokenIn.Symbol);
                            }
                            HistoricOrders.Add(newHisto);
                            lastId = swap.Id;
                        }


                    }
                } while (response?.Data?.Swaps?.Count == 1000);
                // Reported as success even when the response or its data was null and nothing was
                // added.
                WeakReferenceMessenger.Default.Send(new UserMessage("Loading uniswap V3 swaps for " + addr + ": Success"));
                return;
            }catch(Exception ex) {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, ex.Message));
            }
           
        }


        private decimal ConvertTokenValueToUsd(decimal amountTokenOut, string symbol)
        {
            // Matching is done on lower-case symbols, so the lists must hold lower-case entries.
            if (Tools.StableCoinList.Contains(symbol.ToLower()) || Tools.FiatList.Contains(symbol.ToLower()))
                return amountTokenOut;
            else return 0;
        }

        /// <summary>
        /// Used to determine buy or sell after the event was recorded
        /// </summary>
        /// <param name="pair"></param>
        /// <param name="symbolIn"></param>
        /// <param name="symbolOut"></param>
        /// <returns></returns>
        private string ReturnDirection(string pair, string symbolIn, string symbolOut)
        {
            // monkeypatch if symbol goes on like ANKRUSDT -> RKRUSDC in that case the string is not matching
            // -> only take the first 3 chars
            string symbolInCheck = symbolIn.Length >= 3 ? symbolIn.Substring(0, 3) : symbolIn;
            string symbolOutCheck = symbolOut.Length >= 3 ? symbolOut.Substring(0, 3) : symbolOut;
            string[] vs = pair.Split('/');
            // this sould never happen but need the else
            if (vs.Length != 2)
            {
                // "Erreur" is the value the caller gets for an unknown direction; neither branch
                // in the loader matches it, so such orders keep default amount and dollar change.
                return "Erreur";
            }
            if (vs[0].StartsWith(symbolInCheck) && vs[1].StartsWith(symbolOutCheck))
            {
                return "Sell";
            }
            else
            {
                if (vs[1].StartsWith(symbolInCheck) && vs[0].StartsWith(symbolOutCheck))
                {
                    return "Buy";
                }
                else
                {
                    return "Erreur";
                }
            }
        }
    }

    public class SwapsV3Data
    {
        public List<Swap> Swaps { get; set; }
    }
    public class Swap
    {


        // Swap id, used to page through the swaps
        public string Id { get; set; }

        // Transaction timestamp
        public string Timestamp { get; set; }

        // Transaction hash
        public string Hash { get; set; }

        // Information for the pool that the swap occurred in
        public Pool Pool { get; set; }

        // Address of the to user
        public string To { get; set; }

        // Address of the from user
        public string From { get; set; }

        // Amount of token in the swap
        public decimal AmountIn { get; set; }

        // Amount of token out the swap
        public decimal AmountOut { get; set; }

        // In token
        public Token TokenIn { get; set; }

        // Out token
        public Token TokenOut { get; set; }
    }
    public class Pool
    {
        // Pair symbol, e.g. USDC/ETH
        public string Symbol { get; set; }

        // Pair name, e.g. USDC/ETH
        public string Name { get; set; }

        // Fee percentage
        public List<Fee> Fees { get; set; }
    }

    public class Fee
    {
        public decimal FeePercentage { get; set; }
    }

    public class Token
    {

        // Symbol of the token, e.g. USDC
        public string Symbol { get; set; }

        // Name of the token, e.g. USD Coin
        public string Name { get; set; }

        // Token address
        public string Id { get; set; }

        // Used to convert token values from on-chain amounts (/10^decimals)
        public int Decimals { get; set; }
    }

}
