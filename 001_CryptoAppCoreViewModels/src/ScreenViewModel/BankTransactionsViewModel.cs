/*
 * Screen view model that reads bank transactions and categories through the database wrapper,
 * filters them by a date mode and a category, and groups them into per-month summaries for the
 * view. A change to any filter, a closed popup or a saved edit calls LoadTransactions.
 * LoadTransactions runs the query and the aggregation on a background task and posts the results
 * through the dispatcher. A cancellation token source shared across calls lets each new load
 * replace the one before it. Popups for CSV import, category editing and deletion open when the
 * shared popup view model requests them, and closing them triggers a reload.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Core.ViewModels.ObjectViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ScreenViewModel;

public partial class BankTransactionsViewModel : BaseMvxViewModel
{
    IDBContextWrapper database;
    public MainPopupViewModel MainPopupViewModel { get; set; }

    [ObservableProperty]
    private ObservableCollection<DbBankTransaction> bankTransactions;
    [ObservableProperty]
    private DbBankTransaction selectedBankTransaction;
    [ObservableProperty]
    private ObservableCollection<DbBankTransactionCategory> bankTransactionCategories;
    /// <summary>
    /// Filled by LoadTransactions with one entry per month, oldest month first, while
    /// BankTransactions lists rows newest first.
    /// </summary>
    [ObservableProperty]
    private List<TransactionsByMonth> transactionsByMonths;
    private ImportBankTransactionsViewModel importerViewModel; 
    private EditCategoriesViewModel editCategoriesViewModel;

    [ObservableProperty]
    DateTime startDateFilter;
    [ObservableProperty]
    DateTime endDateFilter;
    /// <summary>
    /// The generated setters call these hooks only when the value changes. The constructor writes
    /// the backing fields directly, so setting the defaults starts no load.
    /// </summary>
    partial void OnStartDateFilterChanged(DateTime value) => LoadTransactions();
    partial void OnEndDateFilterChanged(DateTime value) => LoadTransactions();
    DateFilter dateFilter;
    public DateFilter DateFilter
    {
        get { return dateFilter; }
        // Unlike SelectedCategoryFilter, this setter reloads on every assignment, even when the
        // value is the same.
        set
        {
            SetProperty(ref dateFilter,value);
            LoadTransactions();
        }
    }
    /// <summary>
    /// Placeholder entry placed first in the category filter list. LoadTransactions recognises it
    /// by Name, so any selected category named "All" also turns category filtering off.
    /// </summary>
    DbBankTransactionCategory allTransactionCat = new DbBankTransactionCategory { Name = "All" };
    DbBankTransactionCategory selectedCategoryFilter;
    [ObservableProperty]
    ObservableCollection<DbBankTransactionCategory> categoryListFilter;
    public DbBankTransactionCategory SelectedCategoryFilter
    {
        get { return selectedCategoryFilter; }
        set
        {
            // Without this check, assigning the current category again would still start a reload,
            // even though SetProperty would skip the change notification.
            if(value != selectedCategoryFilter)
            {
                SetProperty(ref selectedCategoryFilter, value);
                LoadTransactions();
            }
        }
    }

    public BankTransactionsViewModel(IDBContextWrapper db, MainPopupViewModel mainPopupViewModel)
    {
        database = db;
        MainPopupViewModel = mainPopupViewModel;
        MainPopupViewModel.OpenPopupRequested += MainPopupViewModel_OpenPopupRequested;

        SelectedTransactionChangedCommand = new AsyncRelayCommand<object>((parameter) => OnSelectedTransactionChanged(parameter));

        // The default window covers the 60 days up to the moment of construction. Both bounds are
        // inclusive when the Custom filter applies them.
        startDateFilter = DateTime.Now.Subtract(new TimeSpan(60, 0, 0, 0, 0));
        endDateFilter = DateTime.Now;

        // This must run before LoadTransactions so the category selection already holds the "All"
        // entry when the first query is filtered.
        SetCategoriesFilter();
        importerViewModel = new ImportBankTransactionsViewModel(database);
        importerViewModel.OnClose += PopupClose;

        editCategoriesViewModel = new EditCategoriesViewModel(database);
        editCategoriesViewModel.OnClose += PopupClose;

        LoadTransactions();
    }

    private void SetCategoriesFilter()
    {
        ///set filters for categories
        List<DbBankTransactionCategory> categories = database.RunExclusive(() =>
        {
            return database.Instance.BankTransactionCategories.ToList();
        });
        // The backing fields are written and their change notifications raised by hand, which
        // bypasses the SelectedCategoryFilter setter and its reload. Every call also resets the
        // selection to "All".
        categoryListFilter = new ObservableCollection<DbBankTransactionCategory>(categories);
        categoryListFilter.Insert(0, allTransactionCat); //add 'all' option
        selectedCategoryFilter = CategoryListFilter.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedCategoryFilter));
        OnPropertyChanged(nameof(CategoryListFilter));
    }

    public AsyncRelayCommand<object> SelectedTransactionChangedCommand { get; protected set; }
    private async Task OnSelectedTransactionChanged(object parameter)
    {
        // The save runs inside RunExclusiveAsync and returns true only when pending changes
        // existed, so a reload happens only after something was actually written.
        bool save = await database.RunExclusiveAsync(() =>
        {
            if (database.Instance.HasUnsavedChanges())
            {
                database.Instance.SaveChanges();
                return true;
            }
            return false;
        });
        if (save)
        {
            LoadTransactions();
        }
    }

    private void PopupClose(object sender, bool e)
    {
        MainPopupViewModel.HidePopup();
        // Because SetCategoriesFilter resets the selection, closing the import or category popup
        // also returns the category filter to "All".
        SetCategoriesFilter(); //reload as categories may have changed
        LoadTransactions();
    }
    private void MainPopupViewModel_OpenPopupRequested(object? sender, string view)
    {
        if (view == "ImportBankCsv")
        {
            MainPopupViewModel.DisplayPopup(importerViewModel);
        }
        if(view == "EditCategories")
        {
            MainPopupViewModel.DisplayPopup(editCategoriesViewModel);
        }
        if(view == "DeleteTransaction")
        {
            if (SelectedBankTransaction != null)
            {
                // A new delete view model is created for each request and bound to the current
                // selection. Nothing opens when no transaction is selected. Its close handler
                // reloads transactions but not the category filter list.
                DeleteBankTransactionViewModel deleteBankTransactionViewModel = new(database, SelectedBankTransaction);
                deleteBankTransactionViewModel.OnClose += (s, e) =>
                {
                    LoadTransactions();
                    MainPopupViewModel.HidePopup();
                };
                MainPopupViewModel.DisplayPopup(deleteBankTransactionViewModel);
            }
        }
    }
    CancellationTokenSource tokenSource;
    private void LoadTransactions()
    {
        if(tokenSource != null)
        {
            // Cancelling marks the older token. If its task has not started yet, Task.Run skips
            // it; otherwise the task stops at its next token check.
            tokenSource.Cancel(); //cancel any other task running
        }
        tokenSource = new CancellationTokenSource();
        var token = tokenSource.Token;

        // IsLoading is cleared only by a load that was not superseded and therefore posts its
        // results.
        IsLoading = true;
        // The token is checked before the query starts and again before the results are posted,
        // so a load that a newer LoadTransactions call cancelled leaves the newer results in place.
        Task.Run(async () =>
        {
            if (token.IsCancellationRequested)
            { return; }
            (List<DbBankTransaction> bankTransactions, List<DbBankTransactionCategory> bankTransactionCats) values = await database.RunExclusiveAsync(() =>
            {
                List<DbBankTransaction> bankTransactions = database.Instance.BankTransactions.ToList();
                List<DbBankTransactionCategory> bankTransactionCats = database.Instance.BankTransactionCategories.ToList();

                return (bankTransactions, bankTransactionCats);
            });
            List<DbBankTransaction> bankTransactions = values.bankTransactions;
            List<DbBankTransactionCategory> bankTransactionCats = values.bankTransactionCats;

            List<TransactionsByMonth> transByMonth = new List<TransactionsByMonth>();
            ///filter
            if (DateFilter == DateFilter.Custom)
            {
                // Only Custom, ThisYear, All and SinceBegining change the list. Any other
                // DateFilter value keeps every row in query order. The filter properties are read
                // on the background thread when this code runs.
                bankTransactions = bankTransactions.Where(t => t.Date >= StartDateFilter && t.Date <= EndDateFilter)
                    .OrderByDescending(t => t.Date).ToList();
            }
            if (DateFilter == DateFilter.ThisYear)
            {
                bankTransactions = bankTransactions.Where(t => t.Date >= new DateTime(DateTime.Now.Year, 1, 1) && t.Date <= DateTime.Now)
                    .OrderByDescending(t => t.Date).ToList();
            }
            if (DateFilter == DateFilter.All || DateFilter == DateFilter.SinceBegining)
            {
                bankTransactions = bankTransactions.OrderByDescending(t => t.Date).ToList();
            }

            if (SelectedCategoryFilter != null)
            {
                // The placeholder is detected by its name rather than by comparing it with
                // allTransactionCat.
                if (SelectedCategoryFilter.Name != "All") ///filter by category
                {
                    // Rows are matched to the selected category with the == operator on the
                    // category objects.
                    bankTransactions = bankTransactions.Where(t => t.Category == SelectedCategoryFilter).ToList();
                }
            }
            //select all unique months of transactions in list
            var months = bankTransactions.Select(d => new DateTime(d.Date.Year, d.Date.Month, 1))
                .Distinct()
                .ToList()
                .OrderBy(m => m);

            // Each month key is the first day of its month, so rows dated day 3 and day 28 of the
            // same month share one summary. Keys are sorted in ascending order.
            foreach (var month in months)
            {
                TransactionsByMonth trans = new();
                trans.Month = month;
                trans.Transactions = bankTransactions
                    .Where(t => t.Date.Month == month.Date.Month && t.Date.Year == month.Date.Year)
                    .ToList();
                trans.Categories = new Dictionary<DbBankTransactionCategory, decimal>();
                // For the amounts -40, -10 and 25, TotalExpense is -50, TotalIncome is 25 and Net
                // is -25. A zero amount counts toward neither total and does not change Net.
                trans.TotalExpense = trans.Transactions
                    .Where(t => t.Amount < 0)
                    .Sum(t => t.Amount);
                trans.TotalIncome = trans.Transactions
                    .Where(t => t.Amount > 0)
                    .Sum(t => t.Amount);
                trans.Net = trans.Transactions
                    .Sum(t => t.Amount);

                // Every category gets an entry for every month, with 0 when it has no rows. When a
                // category filter is active, all other categories therefore show 0.
                foreach (var cat in bankTransactionCats)
                {
                    decimal catSum = bankTransactions.Where(t => t.Date.Month == month.Date.Month && t.Date.Year == month.Date.Year && t.Category == cat).Select(t => t.Amount).Sum();
                    trans.Categories.Add(cat, catSum);
                }
                transByMonth.Add(trans);
            }

            // Results are assigned back through the dispatcher, unless a newer load has started.
            Dispatcher.BeginInvoke(() =>
            {
                if (token.IsCancellationRequested)
                { return; }
                BankTransactions = new ObservableCollection<DbBankTransaction>(bankTransactions);
                BankTransactionCategories = new ObservableCollection<DbBankTransactionCategory>(bankTransactionCats);
                TransactionsByMonths = new List<TransactionsByMonth>(transByMonth);

                IsLoading = false;
            });
        },token);
    }
}

public class TransactionsByMonth
{
    public DateTime Month { get; set; }
    /// <summary>
    /// This uses the abbreviated month name of the current culture followed by the four-digit year.
    /// </summary>
    public string FormatedMonth => Month.ToString("MMM yyyy");
    public decimal TotalExpense { get; set; }
    public decimal TotalIncome { get; set; }
    public decimal Net { get; set; }
    public List<DbBankTransaction> Transactions { get; set; }
    public Dictionary<DbBankTransactionCategory, decimal> Categories { get; set; }
}
