/*
 * Drives the bank transactions screen and its popups end to end, much as a user would. Each test
 * that needs data first seeds its own categories and twelve CSV rows through the import popup. It
 * then works the list, the date and category filters, the inline edits and the deletes. Results
 * are checked on the view model and, where persistence matters, through a separately opened
 * database context. Cleanup runs in every test's finally block, so rows and categories tagged with
 * the random marker are removed even when an assertion fails.
 */
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Core.ViewModels.ObjectViewModel;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using Xunit;

namespace CryptoApp.Tests;

/// <summary>
/// Banking jobs B1–B5 through BankTransactionsViewModel and its popups. Every row carries a
/// distinct Bank marker and every category a name starting with it; both are removed afterwards.
/// </summary>
public class BankingJobsTests
{
    /// <summary>
    /// Resolved from TestApp on every access, so each test works with whatever instance the app
    /// hands out.
    /// </summary>
    static BankTransactionsViewModel Vm => TestApp.Get<BankTransactionsViewModel>();
    static MainPopupViewModel Popup => TestApp.Get<MainPopupViewModel>();
    static IDBContextWrapper Db => TestApp.Get<IDBContextWrapper>();
    /// <summary>
    /// Y is the current year and L the year before. Seeded rows fall in both, so This year and a
    /// custom range each select a known subset.
    /// </summary>
    static readonly int Y = DateTime.Today.Year, L = Y - 1;

    /// <summary>
    /// Keeps only the rows tagged with this test's marker, so other tests' rows and existing data
    /// never change the counts. A null list reads as empty.
    /// </summary>
    static List<DbBankTransaction> Listed(string bank) => Vm.BankTransactions?.Where(t => t.Bank == bank).ToList() ?? new();
    /// <summary>
    /// Waits until the screen is idle and shows exactly count marker rows, with 10 passed to
    /// WaitFor as its limit.
    /// </summary>
    static void WaitListed(string bank, int count) => TestApp.WaitFor(() => !Vm.IsLoading && Listed(bank).Count == count, 10);

    /// <summary>
    /// The popups use the context outside the database lock, so, like a user, wait for the
    /// background loads to end before opening one.
    /// </summary>
    static async Task Open(string popup)
    {
        // Two rounds of wait-then-pause, so a load that starts just after the first wait ends is
        // also waited out.
        for (int i = 0; i < 2; i++) { TestApp.WaitFor(() => !Vm.IsLoading); Thread.Sleep(100); }
        await Popup.OpenPopupCommand.ExecuteAsync(popup);
    }

    /// <summary>
    /// Adds a category through the EditCategories popup the way a user would: add, rename, then
    /// validate.
    /// </summary>
    static async Task<DbBankTransactionCategory> AddCategory(string name)
    {
        await Open("EditCategories");
        // OpenPopupCommand leaves the popup's view model in PopupDataContext; IsType both checks
        // its type and casts it.
        var edit = Assert.IsType<EditCategoriesViewModel>(Popup.PopupDataContext);
        await edit.AddNewCategoryCommand.ExecuteAsync(null);
        // A new category starts with this placeholder name, and it is renamed before Validate
        // saves it.
        Assert.Equal("New category", edit.SelectedCategory.Name);
        edit.SelectedCategory.Name = name;
        await edit.ValidateCommand.ExecuteAsync(null);
        return edit.SelectedCategory;
    }

    /// <summary>
    /// Writes the rows under a fixed header to a CSV file and runs the ImportBankCsv popup on it.
    /// The popup is returned so callers can read its error or retry with it.
    /// </summary>
    static async Task<ImportBankTransactionsViewModel> Import(string marker, params string[] rows)
    {
        // A fresh temp directory per call keeps each file apart. The header defines the seven
        // columns that every row has to match.
        var path = Path.Combine(Directory.CreateTempSubdirectory("bank8-").FullName, "bank.csv");
        File.WriteAllLines(path, new[] { "Date,Description,Amount,Category,Notes,Bank,Currency" }.Concat(rows));
        await Open("ImportBankCsv");
        var import = Assert.IsType<ImportBankTransactionsViewModel>(Popup.PopupDataContext);
        Assert.Equal("Default", import.SelectedProfile.Name);
        import.CsvFilePath = path;
        // Validate runs the import. On failure the popup stays open and ErrorMessage says why,
        // which B5 relies on.
        await import.ValidateCommand.ExecuteAsync(null);
        return import;
    }

    /// <summary>Two categories and a dozen rows: 4 in March and 4 in April of last year, 4 in January of this year.</summary>
    static async Task<(string marker, string food, string pay)> Seed()
    {
        // Eight hex characters of a new Guid make the marker unique per run. It goes into every
        // row's Bank column and prefixes both category names, which are the two things Cleanup
        // matches on.
        var marker = "B8-" + Guid.NewGuid().ToString("N")[..8];
        var food = (await AddCategory(marker + "-Food")).Name;
        var pay = (await AddCategory(marker + "-Pay")).Name;
        // Builds one CSV row with an empty Notes column. For example, R(L, 3, 2, "Shop", "-10",
        // food) gives last year's March 2, Shop, -10, the food category, the marker and EUR.
        string R(int y, int m, int d, string what, string amount, string cat) => $"{y}-{m:00}-{d:00},{what},{amount},{cat},,{marker},EUR";
        // The January rows spell food in upper case and give pay a leading space. B5 still counts
        // six rows per category, so both spellings resolve to the seeded categories.
        var import = await Import(marker,
            R(L, 3, 2, "Shop", "-10", food), R(L, 3, 9, "Shop", "-20.5", food), R(L, 3, 15, "Salary", "100", pay), R(L, 3, 20, "Fee", "-5", pay),
            R(L, 4, 1, "Shop", "-30", food), R(L, 4, 5, "Shop", "-1", food), R(L, 4, 15, "Salary", "200", pay), R(L, 4, 28, "Bonus", "50", pay),
            R(Y, 1, 3, "Shop", "-7", food.ToUpper()), R(Y, 1, 4, "Shop", "-3", food), R(Y, 1, 10, "Salary", "70", pay), R(Y, 1, 12, "Refund", "30", " " + pay));
        // The error text is passed as the assertion message, so a failed import shows why it
        // failed.
        Assert.True(string.IsNullOrEmpty(import.ErrorMessage), import.ErrorMessage);
        // All lists every date, so all twelve rows are expected before any test starts narrowing
        // the list.
        Vm.DateFilter = DateFilter.All;
        WaitListed(marker, 12);
        return (marker, food, pay);
    }

    /// <summary>
    /// Removes every row and category tagged with the marker. Each test calls it from finally.
    /// </summary>
    static void Cleanup(string marker)
    {
        Db.RunExclusive(() =>
        {
            Db.Instance.BankTransactions.RemoveRange(Db.Instance.BankTransactions.Where(t => t.Bank == marker));
            Db.Instance.BankTransactionCategories.RemoveRange(Db.Instance.BankTransactionCategories.Where(c => c.Name.StartsWith(marker)));
            Db.Instance.SaveChanges();
        });
        // Waits for the screen to be idle, so the next test does not open a popup in the middle of
        // a load.
        TestApp.WaitFor(() => !Vm.IsLoading);
    }

    [Fact]
    public async Task B5_ImportListsADozenRowsInTwoCategoriesAndRefusesAFileMissingAColumn()
    {
        var (marker, food, pay) = await Seed();
        try
        {
            var rows = Listed(marker);
            // Six per category, with the oddly spelled January rows among them.
            Assert.Equal(6, rows.Count(t => t.Category?.Name == food));
            Assert.Equal(6, rows.Count(t => t.Category?.Name == pay));
            // April 15 of last year holds the only Salary of 200.
            var salary = rows.Single(t => t.Date == new DateTime(L, 4, 15));
            Assert.Equal(("Salary", 200m, "EUR"), (salary.Description, salary.Amount, salary.Currency));
            // A successful import closes the popup.
            Assert.False(Popup.IsOpen);

            // The second row leaves out Currency, so its line, the third in the file after the
            // header and the first row, has six columns.
            var bad = await Import(marker, $"{Y}-01-20,Shop,-4,{food},,{marker},EUR", $"{Y}-01-21,Shop,-4,{food},,{marker}");
            Assert.Contains("Line 3 has 6 columns", bad.ErrorMessage);
            Assert.True(Popup.IsOpen);
            // A path to a file that does not exist must also be refused while the popup stays
            // open.
            bad.CsvFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            await bad.ValidateCommand.ExecuteAsync(null);
            Assert.False(string.IsNullOrEmpty(bad.ErrorMessage));
            await bad.CancelCommand.ExecuteAsync(null);
            // Counted straight from the database: neither refused import added a row, so only the
            // twelve seeded rows remain.
            Assert.Equal(12, Db.RunExclusive(() => Db.Instance.BankTransactions.Count(t => t.Bank == marker)));
        }
        finally { Cleanup(marker); }
    }

    [Fact]
    public async Task B1_FiltersByThisYearCustomRangeAndCategoryWithMonthlyTotals()
    {
        var (marker, food, pay) = await Seed();
        try
        {
            // Sum of one category in one month's group. For example, Cat(Y, 1, food) is -7 + -3 =
            // -10.
            decimal Cat(int y, int m, string name) => Vm.TransactionsByMonths.Single(t => t.Month == new DateTime(y, m, 1)).Categories.Single(c => c.Key.Name == name).Value;

            // The default filter lists every row, newest first, like All.
            Vm.DateFilter = DateFilter.SinceBegining;
            WaitListed(marker, 12);
            // The dates as listed equal the same dates sorted newest first.
            Assert.Equal(Listed(marker).Select(t => t.Date).OrderByDescending(d => d), Listed(marker).Select(t => t.Date));

            Vm.DateFilter = DateFilter.ThisYear;
            // Only this year's four January rows remain.
            WaitListed(marker, 4);
            Assert.All(Listed(marker), t => Assert.Equal(Y, t.Date.Year));
            // January pay is 70 + 30 = 100.
            Assert.Equal((-10m, 100m), (Cat(Y, 1, food), Cat(Y, 1, pay)));

            // A custom range reloads as soon as either end is set.
            Vm.DateFilter = DateFilter.Custom;
            // March 1 to 31 of last year keeps its four rows.
            Vm.StartDateFilter = new DateTime(L, 3, 1);
            Vm.EndDateFilter = new DateTime(L, 3, 31);
            WaitListed(marker, 4);
            Assert.All(Listed(marker), t => Assert.Equal(3, t.Date.Month));
            // Moving the end to April 28 takes in all four April rows, the last of them dated on
            // the end day itself, so 8 rows are expected.
            Vm.EndDateFilter = new DateTime(L, 4, 28);
            WaitListed(marker, 8);
            // March food is -10 - 20.5 = -30.5 and March pay is 100 - 5 = 95. April food is -30 -
            // 1 = -31 and April pay is 200 + 50 = 250.
            Assert.Equal((-30.5m, 95m, -31m, 250m), (Cat(L, 3, food), Cat(L, 3, pay), Cat(L, 4, food), Cat(L, 4, pay)));

            Vm.DateFilter = DateFilter.All;
            // Back to every date, so the category filter alone decides: six food rows across three
            // months.
            Vm.SelectedCategoryFilter = Vm.CategoryListFilter.Single(c => c.Name == food);
            WaitListed(marker, 6);
            Assert.All(Vm.BankTransactions, t => Assert.Equal(food, t.Category?.Name));
            var march = Vm.TransactionsByMonths.Single(t => t.Month == new DateTime(L, 3, 1));
            // March holds only the two food expenses, so income is 0 and net equals the expense.
            Assert.Equal((-30.5m, 0m, -30.5m), (march.TotalExpense, march.TotalIncome, march.Net));
            Assert.Equal(2, march.Transactions.Count);

            Vm.SelectedCategoryFilter = Vm.CategoryListFilter.Single(c => c.Name == pay);
            WaitListed(marker, 6);
            var april = Vm.TransactionsByMonths.Single(t => t.Month == new DateTime(L, 4, 1));
            // Both of April's pay rows are income, 200 + 50, with no expense.
            Assert.Equal((0m, 250m, 250m), (april.TotalExpense, april.TotalIncome, april.Net));

            // Closing a popup resets the category filter to All, and the list follows it.
            await Open("EditCategories");
            await Assert.IsType<EditCategoriesViewModel>(Popup.PopupDataContext).CancelCommand.ExecuteAsync(null);
            Assert.Equal("All", Vm.SelectedCategoryFilter.Name);
            WaitListed(marker, 12);
        }
        finally
        {
            // Puts the category filter back on its first entry before the rows are deleted.
            Vm.SelectedCategoryFilter = Vm.CategoryListFilter[0];
            Cleanup(marker);
        }
    }

    [Fact]
    public async Task B2_B3_ARowIsEditedInlineAndAnotherIsDeleted()
    {
        var (marker, _, _) = await Seed();
        try
        {
            var before = Vm.BankTransactions;
            await Vm.SelectedTransactionChangedCommand.ExecuteAsync(null);   // nothing changed: no save, no reload
            Assert.Same(before, Vm.BankTransactions);

            foreach (var (date, amount) in new[] { (new DateTime(L, 3, 2), -11.25m), (new DateTime(Y, 1, 10), 75m) })
            {
                var row = Listed(marker).Single(t => t.Date == date);
                // Changes the bound row in place, as inline editing would, then hands it to the
                // command that saves it.
                row.Amount = amount;
                row.Notes = "edited";
                await Vm.SelectedTransactionChangedCommand.ExecuteAsync(row);
                // The command must leave nothing pending in the shared context.
                Assert.False(Db.Instance.HasUnsavedChanges());
            }
            // A separate context on the same database file shows that the edits reached the file,
            // not only the tracked entities.
            using (var fresh = new CryptoApp.Services.LocalDatabase.CryptoDBContext(Db.Instance.DbPath))
                Assert.Equal(new[] { -11.25m, 75m }, fresh.BankTransactions.Where(t => t.Bank == marker && t.Notes == "edited").Select(t => t.Amount).AsEnumerable().OrderBy(a => a));

            foreach (var date in new[] { new DateTime(L, 4, 1), new DateTime(L, 4, 5) })
            {
                // The count before deleting, so the wait can expect exactly one row fewer.
                var count = Listed(marker).Count;
                // The delete popup acts on SelectedBankTransaction, so the row is selected before
                // the popup opens.
                Vm.SelectedBankTransaction = Listed(marker).Single(t => t.Date == date);
                await Open("DeleteTransaction");
                var delete = Assert.IsType<DeleteBankTransactionViewModel>(Popup.PopupDataContext);
                await delete.ValidateCommand.ExecuteAsync(null);
                WaitListed(marker, count - 1);
                Assert.DoesNotContain(Listed(marker), t => t.Date == date);
                Assert.False(Popup.IsOpen);

                // The same row again: it is gone, so the popup stays open with an error.
                await Open("DeleteTransaction");
                var again = Assert.IsType<DeleteBankTransactionViewModel>(Popup.PopupDataContext);
                await again.ValidateCommand.ExecuteAsync(null);
                Assert.Equal("error", again.ErrorMessage);
                Assert.True(Popup.IsOpen);
                await again.CancelCommand.ExecuteAsync(null);
            }
            // With no selection the request is ignored.
            Vm.SelectedBankTransaction = null;
            // Remembered so the test can show that no new popup context replaced it.
            var shown = Popup.PopupDataContext;
            await Open("DeleteTransaction");
            Assert.Same(shown, Popup.PopupDataContext);
        }
        finally { Cleanup(marker); }
    }

    [Fact]
    public async Task B4_CategoriesAreAddedAndRenamedAndOfferedAsFilters()
    {
        // Same marker scheme as Seed, but no rows are imported, only categories.
        var marker = "B8-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            await AddCategory(marker + "-Rent");
            var travel = await AddCategory(marker + "-Trips");
            Assert.False(Popup.IsOpen);

            await Open("EditCategories");
            var edit = Assert.IsType<EditCategoriesViewModel>(Popup.PopupDataContext);
            // The edits go through the popup's own list entry, not through the object AddCategory
            // returned.
            edit.SelectedCategory = edit.BankTransactionCategories.Single(c => c.Name == travel.Name);
            edit.SelectedCategory.Name = marker + "-Travel";
            edit.SelectedCategory.Color = "Blue";
            edit.SelectedCategory = null;   // no selection, as after deleting the last category: delete does nothing
            await edit.DeleteCategoryCommand.ExecuteAsync(null);
            // Validate saves the rename and the colour that were made before the selection was
            // cleared.
            await edit.ValidateCommand.ExecuteAsync(null);

            // The filter list keeps All first, followed by the marker categories in the order
            // Rent, Travel.
            Assert.Equal(new[] { "All", marker + "-Rent", marker + "-Travel" },
                Vm.CategoryListFilter.Where(c => c.Name == "All" || c.Name.StartsWith(marker)).Select(c => c.Name));
            using var fresh = new CryptoApp.Services.LocalDatabase.CryptoDBContext(Db.Instance.DbPath);
            // Read through a fresh context, so the colour is checked as stored.
            Assert.Equal("Blue", fresh.BankTransactionCategories.Single(c => c.Name == marker + "-Travel").Color);
        }
        finally { Cleanup(marker); }
    }
}
