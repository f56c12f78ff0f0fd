/*
 * Classes for a Bitcoin transaction input and a minimal transaction record. The Tatum transaction
 * list is deserialized into BtcTransactionResponse.
 */
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services.BlockchainService;

public class BtcInput
{
    [JsonPropertyName("prevout")]
    public BtcPrevout Prevout { get; set; }

    [JsonPropertyName("sequence")]
    public long Sequence { get; set; }

    [JsonPropertyName("script")]
    public string Script { get; set; }

    [JsonPropertyName("coin")]
    public BtcCoin Coin { get; set; }

    // Custom property for UI binding
    public bool IsTheAddress { get; internal set; }
    public string Address { get; internal set; }
    public long Value { get; internal set; }
    public string FormattedValue { get; internal set; }
}

/// <summary>
/// Declares no properties, so whatever JSON object maps here deserializes with its contents
/// dropped.
/// </summary>
public class BtcPrevout
{
}

public class BtcCoin
{
}

public class BtcTransactionResponse
{
    [JsonPropertyName("hash")]
    public string Hash { get; set; }
}
