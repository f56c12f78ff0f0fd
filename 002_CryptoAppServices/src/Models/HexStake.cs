using System;

namespace CryptoApp.Services.Models
{
    /// <summary>
    /// Snapshot of one staking position with its dates, share count and the yield so far.
    /// </summary>
    public class HexStake
    {
        public DateTime StartDate { get; set; }// The stake's start day (Hex time)
        public int StartDay { get; set; }// The stake's start day (Hex time)
        public int EndDay { get; set; } // The stake's end day (Hex time)
        public DateTime EndDate { get; set; }// The stake's end day (Hex time)
        public decimal StakeTShare { get; set; }// The number of tshares in the stake.
        public decimal Principal { get; set; }// The number of hex the user staked.
        public decimal Progress { get; set; }// Progress of the stake
        /// <summary>
        /// Set only inside this assembly; outside code can read it but not change it.
        /// </summary>
        public decimal tshareHexRate { get; internal set; }//Rate hex per tshare used to calculateyield
        public decimal CurrentYieldInHex { get; set; }// Yield in hex at current day
    }
}
