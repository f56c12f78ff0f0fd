/*
 * Holds an in-memory catalogue of grid presets, seeded with built-in buy and sell ladders, and
 * offers lookup by symbol or name plus add and remove by name. The list is a static field, so
 * every repository instance reads and changes the same presets, and changes last only as long as
 * the process. Names are compared case-insensitively and AddPreset rejects duplicates, while a
 * symbol lookup can return several presets. No lock guards the list, so concurrent adds and
 * removes are not coordinated.
 */
using CryptoApp.Services.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CryptoApp.Services.Services
{
    /// <summary>
    /// Repository for managing grid order presets
    /// </summary>
    public class GridPresetRepository
    {
        /// <summary>
        /// Each order gives a price and a USD size, and the executor turns size into quantity by
        /// dividing by the price rounded to tick size. For example, 100 USD at 95000 gives about
        /// 0.00105 before rounding to the symbol's quantity precision. For the ETH and AVAX
        /// presets, ExecuteFirstOrderAtMarket keeps the first listed order whatever the live price.
        /// The order that sorts first is then sent at market. For sell presets only prices above
        /// the live price survive: with OP at 0.75, the seven rungs from 0.80 to 1.40 are placed,
        /// lowest first.
        /// </summary>
        private static readonly List<GridPreset> _presets = new()
        {
            // BTC Support levels for bounce/long entries
            new GridPreset
            {
                // Buy presets keep only orders priced below the live price. With this preset's
                // first order not at market and BTC at 90000, the 95000 order is skipped and the
                // remaining five are placed as limits, highest first.
                Name = "BTC Support Grid",
                Symbol = "BTCUSDT",
                Side = "Buy",
                Description = "Buy orders at key support levels with increasing size",
                ExecuteFirstOrderAtMarket = false,
                Orders = new()
                {
                    new() { Price = 95000m, SizeUsd = 100m, Note = "Minor support" },
                    new() { Price = 88000m, SizeUsd = 100m, Note = "Minor support" },
                    new() { Price = 86500m, SizeUsd = 150m, Note = "Strong support" },
                    new() { Price = 85000m, SizeUsd = 200m, Note = "Very strong support" },
                    new() { Price = 84000m, SizeUsd = 250m, Note = "Major support" },
                    new() { Price = 83000m, SizeUsd = 300m, Note = "Extreme support" }
                }
            },
            
            // ETH grid for quick entry
            new GridPreset
            {
                Name = "ETH Quick Entry Grid",
                Symbol = "ETHUSDT",
                Side = "Buy",
                Description = "Immediate market entry with limit orders below",
                ExecuteFirstOrderAtMarket = true,
                Orders = new()
                {
                    new() { Price = 3450m, SizeUsd = 100m, Note = "Market entry" },
                    new() { Price = 3400m, SizeUsd = 75m, Note = "Support 1" },
                    new() { Price = 3350m, SizeUsd = 100m, Note = "Support 2" },
                    new() { Price = 3300m, SizeUsd = 125m, Note = "Support 3" },
                    new() { Price = 3250m, SizeUsd = 150m, Note = "Strong support" }
                }
            },

            // SOL grid for aggressive buying
            new GridPreset
            {
                Name = "SOL Pyramid Grid",
                Symbol = "SOLUSDT",
                Side = "Buy",
                Description = "Pyramid strategy - increasing size as price drops",
                ExecuteFirstOrderAtMarket = false,
                Orders = new()
                {
                    new() { Price = 145m, SizeUsd = 20m },
                    new() { Price = 140m, SizeUsd = 30m },
                    new() { Price = 135m, SizeUsd = 50m },
                    new() { Price = 130m, SizeUsd = 80m },
                    new() { Price = 125m, SizeUsd = 120m },
                    new() { Price = 120m, SizeUsd = 150m },
                    new() { Price = 115m, SizeUsd = 200m }
                }
            },

            // AVAX - Strong trending asset
            new GridPreset
            {
                Name = "AVAX Aggressive Entry",
                Symbol = "AVAXUSDT",
                Side = "Buy",
                Description = "Market order + tight grid below current price",
                ExecuteFirstOrderAtMarket = true,
                Orders = new()
                {
                    new() { Price = 39.0m, SizeUsd = 100m, Note = "Market entry" },
                    new() { Price = 38.5m, SizeUsd = 50m },
                    new() { Price = 38.0m, SizeUsd = 50m },
                    new() { Price = 37.5m, SizeUsd = 75m },
                    new() { Price = 37.0m, SizeUsd = 100m }
                }
            },

            // DOGE - Forms key support/resistance
            new GridPreset
            {
                Name = "DOGE $0.08 Breakout Grid",
                Symbol = "DOGEUSDT",
                Side = "Buy",
                Description = "Concentrated orders around psychological level $0.08",
                ExecuteFirstOrderAtMarket = false,
                Orders = new()
                {
                    new() { Price = 0.0850m, SizeUsd = 30m },
                    new() { Price = 0.0825m, SizeUsd = 40m },
                    new() { Price = 0.0810m, SizeUsd = 50m },
                    new() { Price = 0.0805m, SizeUsd = 50m },
                    new() { Price = 0.0800m, SizeUsd = 60m, Note = "Key level" },
                    new() { Price = 0.0795m, SizeUsd = 50m },
                    new() { Price = 0.0790m, SizeUsd = 50m },
                    new() { Price = 0.0750m, SizeUsd = 40m },
                    new() { Price = 0.0700m, SizeUsd = 30m }
                }
            },

            // SHORT grids for bearish scenarios
            new GridPreset
            {
                Name = "BTC Resistance Short Grid",
                Symbol = "BTCUSDT",
                Side = "Sell",
                Description = "Short positions at resistance levels",
                ExecuteFirstOrderAtMarket = false,
                Orders = new()
                {
                    new() { Price = 96000m, SizeUsd = 100m, Note = "Minor resistance" },
                    new() { Price = 97000m, SizeUsd = 150m, Note = "Strong resistance" },
                    new() { Price = 98000m, SizeUsd = 200m, Note = "Major resistance" },
                    new() { Price = 99000m, SizeUsd = 250m, Note = "Extreme resistance" }
                }
            },

            // OP short grid in $0.10 steps with slowly increasing size
            new GridPreset
            {
                Name = "OP Short Grid $3K",
                Symbol = "OPUSDT",
                Side = "Sell",
                Description = "Short grid from 0.10 to 2.70 in $0.10 increments - Starting $100, gradually increasing to $115 (~$3K total)",
                ExecuteFirstOrderAtMarket = false,
                Orders = new()
                {
                    new() { Price = 0.10m, SizeUsd = 100m },
                    new() { Price = 0.20m, SizeUsd = 100m },
                    new() { Price = 0.30m, SizeUsd = 100m },
                    new() { Price = 0.40m, SizeUsd = 100m },
                    new() { Price = 0.50m, SizeUsd = 105m },
                    new() { Price = 0.60m, SizeUsd = 105m },
                    new() { Price = 0.70m, SizeUsd = 105m },
                    new() { Price = 0.80m, SizeUsd = 105m },
                    new() { Price = 0.90m, SizeUsd = 110m },
                    new() { Price = 1.00m, SizeUsd = 110m },
                    new() { Price = 1.10m, SizeUsd = 110m },
                    new() { Price = 1.20m, SizeUsd = 110m },
                    new() { Price = 1.30m, SizeUsd = 110m },
                    new() { Price = 1.40m, SizeUsd = 110m }
                }
            }
        };

        /// <summary>
        /// Returns the shared list itself, not a copy. Changes made through it affect every caller
        /// and skip the duplicate-name check in AddPreset.
        /// </summary>
        public List<GridPreset> GetAllPresets() => _presets;

        /// <summary>
        /// Uses a case-insensitive exact match and returns a new list, so removing items from the
        /// result leaves the catalogue intact, though the presets inside are the shared objects.
        /// BTCUSDT returns both the support buy grid and the resistance short grid.
        /// </summary>
        public List<GridPreset> GetPresetsForSymbol(string symbol) =>
            _presets.Where(p => p.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase)).ToList();

        /// <summary>
        /// Returns the first case-insensitive match, or null when none matches. This is what
        /// RemovePreset relies on.
        /// </summary>
        public GridPreset? GetPresetByName(string name) =>
            _presets.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public void AddPreset(GridPreset preset)
        {
            // A name that differs only in case from an existing one, such as "btc support grid",
            // counts as a duplicate and throws.
            if (_presets.Any(p => p.Name.Equals(preset.Name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Preset with name '{preset.Name}' already exists");
            _presets.Add(preset);
        }

        public bool RemovePreset(string name)
        {
            // Finds the preset through the case-insensitive lookup and then removes that exact
            // object. The method returns false when no name matches.
            var preset = GetPresetByName(name);
            return preset != null && _presets.Remove(preset);
        }
    }
}
