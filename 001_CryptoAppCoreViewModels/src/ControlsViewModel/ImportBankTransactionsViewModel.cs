/*
 * Reads a bank CSV file through the selected column profile and turns each non-blank line after
 * the header into a DbBankTransaction. The constructor loads the profiles once from the database.
 * Validate parses the whole file before it writes anything, then stores every row with a single
 * save. Any parse failure leaves the exception text in ErrorMessage and returns before anything is
 * written.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using System.Collections.ObjectModel;
using System.Globalization;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    /// <summary>
    /// Imports a bank CSV file through a DbBankCsvProfile. The first line of the file is a header.
    /// A file that does not fit the profile adds nothing and leaves its message in ErrorMessage.
    /// </summary>
    public partial class ImportBankTransactionsViewModel : PopupDataContextBaseViewModel
    {
        public IDBContextWrapper Database { get; set; }

        [ObservableProperty]
        private ObservableCollection<DbBankCsvProfile> bankCsvProfiles;

        [ObservableProperty]
        private DbBankCsvProfile selectedProfile;

        [ObservableProperty]
        private string csvFilePath;

        /// <summary>
        /// With no stored profile, one default profile lists the columns in the documented order.
        /// </summary>
        public ImportBankTransactionsViewModel(IDBContextWrapper database)
        {
            this.Database = database;
            this.Title = "Import bank transactions";
            // The list is a snapshot taken inside RunExclusive, so profiles stored later do not
            // appear until a new view model is built.
            this.BankCsvProfiles = new ObservableCollection<DbBankCsvProfile>(Database.RunExclusive(() => Database.Instance.BankCsvProfiles.ToList()));
            // The default profile is only added to this in-memory collection; nothing here saves
            // it to the database.
            if (BankCsvProfiles.Count == 0)
                BankCsvProfiles.Add(new DbBankCsvProfile { Name = "Default", Config = "0,1,2,3,4,5,6", Separator = "," });
            this.SelectedProfile = BankCsvProfiles.FirstOrDefault();
        }

        public async override Task Validate()
        {
            // Cleared first so that a message from an earlier failed attempt does not remain after
            // a retry that succeeds.
            ErrorMessage = string.Empty;
            var transactions = new List<DbBankTransaction>();
            try
            {
                // Categories are read once per import and matched in memory for each row.
                var categories = Database.RunExclusive(() => Database.Instance.BankTransactionCategories.ToList());
                // A null SelectedProfile or CsvFilePath makes the lines below throw, and the catch
                // reports that like any format error.
                var p = SelectedProfile;
                var rows = File.ReadAllLines(CsvFilePath);
                // This is the highest cell index any field uses, so a row needs one more cell than
                // this: if the profile's columns are 0 to 6, this is 6 and each row must split
                // into at least seven cells.
                int lastColumn = new[] { p.DateColumn, p.DescriptionColumn, p.AmountColumn, p.CategoryColumn, p.NotesColumn, p.BankColumn, p.CurrencyColumn }.Max();
                // line counts from 1, as an editor does, and starts at 2 to skip the header. A
                // header plus two rows reads rows[1] and rows[2], so the number in the error
                // message matches the file.
                for (int line = 2; line <= rows.Length; line++)
                {
                    if (string.IsNullOrWhiteSpace(rows[line - 1]))
                        continue;
                    var cells = rows[line - 1].Split(p.Separator);
                    if (cells.Length <= lastColumn)
                        throw new FormatException($"Line {line} has {cells.Length} columns, the profile {p.Name} needs more.");
                    // Date and amount use the invariant culture, so a dot is the decimal mark.
                    // Only the category cell is trimmed, and it is matched case-insensitively; a
                    // name with no match leaves Category null.
                    transactions.Add(new DbBankTransaction
                    {
                        Date = DateTime.Parse(cells[p.DateColumn], CultureInfo.InvariantCulture),
                        Description = cells[p.DescriptionColumn],
                        Amount = decimal.Parse(cells[p.AmountColumn], CultureInfo.InvariantCulture),
                        Category = categories.FirstOrDefault(c => string.Equals(c.Name, cells[p.CategoryColumn].Trim(), StringComparison.OrdinalIgnoreCase)),
                        Notes = cells[p.NotesColumn],
                        Bank = cells[p.BankColumn],
                        Currency = cells[p.CurrencyColumn],
                    });
                }
            }
            catch (Exception ex)
            {
                // Rows parsed before the failure are dropped, so a bad file adds nothing, and
                // base.Validate does not run.
                ErrorMessage = ex.Message;
                return;
            }
            // Rows are written only after every row parsed, with one AddRange and one SaveChanges;
            // an exception thrown here is not caught by the try above.
            await Database.RunExclusiveAsync(() =>
            {
                Database.Instance.BankTransactions.AddRange(transactions);
                Database.Instance.SaveChanges();
            });
            await base.Validate();
        }
    }
}
