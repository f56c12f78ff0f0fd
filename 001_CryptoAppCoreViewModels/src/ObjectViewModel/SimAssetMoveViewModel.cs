/*
 * Simulates one asset's value and profit/loss under a percentage price move. The constructor
 * stores the fixed figures and computes the result for a zero move. Each change to Move recomputes
 * the display texts and colour, then calls the owner-supplied callback so a parent can react.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CryptoApp.Services;

namespace CryptoApp.Core.ViewModels.ObjectViewModel;

/// <summary>
/// Per-asset row for the risk-move P/L simulation.
/// </summary>
public partial class SimAssetMoveViewModel : ObservableObject
{
    private readonly Action onMoveChanged;

    [ObservableProperty]
    private decimal move;

    [ObservableProperty]
    private string simValueText;

    [ObservableProperty]
    private string simPnlText;

    [ObservableProperty]
    private string simPnlColor;

    public SimAssetMoveViewModel(string asset, decimal notional, decimal collateral, decimal required, decimal pnl,
        decimal funding, string exposureText, Action onMoveChanged)
    {
        Asset = asset;
        Notional = notional;
        Collateral = collateral;
        Required = required;
        Pnl = pnl;
        Funding = funding;
        ExposureText = exposureText;
        RefreshSimulation();
        this.onMoveChanged = onMoveChanged;
    }

    public string Asset { get; }

    public decimal Notional { get; }
    public decimal Collateral { get; }
    public decimal Required { get; }
    public decimal Pnl { get; }
    public decimal Funding { get; }
    public string ExposureText { get; }

    private void RefreshSimulation()
    {
        // Move is a percentage, so a Move of 10 gives m = 0.1, which scales a notional of 1000 to
        // a shown position of 1100.
        var m = Move / 100m;
        var parts = new List<string>();
        if (Notional != 0m)
        {
            parts.Add($"position {(Notional * (1m + m)).DecToUsd()}");
        }
        if (Collateral != 0m)
        {
            parts.Add($"collateral {(Collateral * (1m + m)).DecToUsd()}");
        }
        SimValueText = string.Join(" · ", parts);

        // With no notional and no funding there is nothing to simulate, so the P/L text is cleared
        // and the colour is left neutral.
        if (Notional == 0m && Funding == 0m)
        {
            SimPnlText = string.Empty;
            SimPnlColor = "Gray";
            return;
        }

        // Only the notional reacts to the move. For example, Pnl 50, Notional 1000, m 0.1 and
        // Funding -5 give 145, which is shown green.
        var simPnl = Pnl + (Notional * m) + Funding;
        SimPnlText = $"P/L {simPnl.DecToUsd(true)}";
        SimPnlColor = simPnl > 0m ? "MediumSeaGreen" : simPnl < 0m ? "IndianRed" : "Gray";
    }

    partial void OnMoveChanged(decimal value)
    {
        RefreshSimulation();
        onMoveChanged?.Invoke();
    }
}
