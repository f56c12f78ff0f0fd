/*
 * Display row for one cash holding. All values are fixed in the constructor, including
 * preformatted strings, and the auto-properties raise no change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CryptoApp.Core.ViewModels.ObjectViewModel
{
    public class CashItemViewModel : ObservableObject
    {
        public string ShortName { get; set; }
        public string Name { get; set; }
        public string Storage { get; set; }
        public string Icon { get; set; }
        public decimal Value { get; set; }
        public decimal ValueInUsd { get; set; }
        public string FormatedValue { get; set; }
        public string FormatedValueInUsd { get; set; }


        public CashItemViewModel(string shortName, string icon, string storage, decimal value, decimal valueUsd)
        {
            this.ShortName = shortName;
            this.Icon = icon;
            this.Storage = storage;
            this.Value = value;
            this.ValueInUsd = valueUsd;
            // "N2" follows the current culture: a value of 1234.5 with USD gives "1,234.50 USD"
            // under en-US.
            this.FormatedValue = value.ToString("N2") + " " + shortName;
            this.FormatedValueInUsd = "$" + ValueInUsd.ToString("N2");


            // Only USD and CHF get a Name; any other code leaves Name null.
            if (shortName == "USD")
            {
                Name = "US Dollars";
            }
            if (shortName == "CHF")
            {
                Name = "Swiss Franc";
            }
        }
    }
}
