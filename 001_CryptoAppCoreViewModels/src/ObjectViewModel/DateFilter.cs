/*
 * Time ranges for filtering by date, including a custom range and the whole history.
 */
namespace CryptoApp.Core.ViewModels.ObjectViewModel
{
    public enum DateFilter
    {
        SinceBegining,
        ThisYear,
        LastMonth,
        Custom,
        OneDay,
        OneWeek,
        ThreeMonths,
        SixMonths,
        OneYear,
        All,
        FourYears
    }
}
