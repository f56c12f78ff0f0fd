/*
 * In-memory portfolio summary holding the cash and crypto split. It carries one InvestmentData per
 * coin, with count, price and share, and Storage entries, each with a value, type, name and share
 * of the portfolio.
 */
using System.Collections.Generic;

namespace CryptoApp.Services.DataObjects;
public class PortfolioData
{
    public string PortfolioName { get; set; }
    public decimal CashPercent { get; set; }
    public decimal CryptoPercent { get; set; }
    public List<InvestmentData> InvestmentDatas { get; set; }
    public List<Storage> Storage { get; set; }   

}
public class InvestmentData
{
    public string CoinName { get; set; }
    public decimal CointCount { get; set; }
    public decimal CoinPrice { get; set; }
    public decimal PercentOfPortfolio { get; set; }
}
public class Storage
{
    public decimal Value { get; set; }
    public string StorageType { get; set; }
    public decimal PercentOfPortfolio { get; set; }
    public string Name { get; set; }
}
