/*
 * Data classes for a query response nested under Root.data. The response holds stake starts,
 * share-rate changes and daily payout updates, with field names matching the JSON keys.
 */
using System.Collections.Generic;

namespace CryptoApp.Services.Models.codeakk
{
    public class Root
    {
        public Data data { get; set; }
    }

    public class Data
    {
        /// <summary>
        /// Any of these lists may be null when its key is absent from the JSON.
        /// </summary>
        public List<StakeStart> stakeStarts { get; set; }
        public List<ShareRateChange> shareRateChanges { get; set; }
        public List<DailyDataUpdate> dailyDataUpdates { get; set; }
    }

    public class DailyDataUpdate
    {
        public int endDay { get; set; }
        public double payoutPerTShare { get; set; }
        public double payout { get; set; }
        public double shares { get; set; }
    }

    public class StakeStart
    {
        public string id { get; set; }
        public string stakerAddr { get; set; }
        public string stakeId { get; set; }
        public double stakeTShares { get; set; }
        /// <summary>
        /// stakeEnd binds as an untyped object, so its shape is left to the caller.
        /// </summary>
        public object stakeEnd { get; set; }
        public int startDay { get; set; }
        public int endDay { get; set; }
        public double stakedHearts { get; set; }
        public string timestamp { get; set; }
        public int stakedDays { get; set; }
    }

    public class ShareRateChange
    {
        public string stakeId { get; set; }
        public string timestamp { get; set; }
        /// <summary>
        /// Share rates and timestamps arrive as strings, so callers must parse them before doing
        /// arithmetic.
        /// </summary>
        public string shareRate { get; set; }
        public string tShareRateHex { get; set; }
        public string tShareRateHearts { get; set; }
    }
}
