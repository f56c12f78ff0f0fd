/*
 * Classes that blockchain.info multiaddr replies are deserialized into with System.Text.Json.
 * Amounts are kept as long satoshi counts, which callers divide by 10^8.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services.BlockchainService;

/// <summary>
/// Top-level reply: per-address totals plus the transactions that touch those addresses.
/// </summary>
public class BtcMultiAddrResponse
{
    [JsonPropertyName("addresses")]
    public List<Address> Addresses { get; set; }

    [JsonPropertyName("txs")]
    public List<Transaction> Transactions { get; set; }
}

public class Address
{
    [JsonPropertyName("address")]
    public string AddressValue { get; set; }

    [JsonPropertyName("n_tx")]
    public int TransactionCount { get; set; }

    [JsonPropertyName("total_received")]
    public long TotalReceived { get; set; }

    [JsonPropertyName("total_sent")]
    public long TotalSent { get; set; }

    /// <summary>
    /// Satoshis; BTCService divides this by 10^8 to get the coin count.
    /// </summary>
    [JsonPropertyName("final_balance")]
    public long FinalBalance { get; set; }
}

public class Transaction
{
    [JsonPropertyName("time")]
    public long TimeUnix { get; set; }

    /// <summary>
    /// Derived from TimeUnix in seconds, e.g. 60 is one minute after the Unix epoch.
    /// </summary>
    public DateTimeOffset TimeUtc => DateTimeOffset.FromUnixTimeSeconds(TimeUnix);

    [JsonPropertyName("hash")]
    public string Hash { get; set; }

    [JsonPropertyName("inputs")]
    public List<Input> Inputs { get; set; }

    [JsonPropertyName("out")]
    public List<Output> Outputs { get; set; }

    /// <summary>
    /// Internal setters are ignored by System.Text.Json, so these stay null after deserialization
    /// until code in this assembly fills them.
    /// </summary>
    public string Icon { get; internal set; }
    public string Title { get; internal set; }
    public string FormattedHash { get; internal set; }
}

public class Input
{
    [JsonPropertyName("prev_out")]
    public PrevOut PreviousOutput { get; set; }

    /// <summary>
    /// Not read from JSON because the setter is internal; set afterwards within this assembly.
    /// </summary>
    public bool IsTheAddress { get; internal set; }
    public string FormattedValue { get; internal set; }
}

public class Output
{
    [JsonPropertyName("addr")]
    public string Address { get; set; }

    /// <summary>
    /// In satoshis.
    /// </summary>
    [JsonPropertyName("value")]
    public long Value { get; set; }

    public bool IsTheAddress { get; internal set; }
    public string FormattedValue { get; internal set; }
}

public class PrevOut
{
    [JsonPropertyName("addr")]
    public string Address { get; set; }

    [JsonPropertyName("value")]
    public long Value { get; set; }
}
