/*
 * Opens or creates a local SQLite database through Entity Framework Core and brings older files up
 * to the current shape. The constructor stores the path, creates its folder and lets EnsureCreated
 * build a new file. A file that fails with one of two SQLite error codes is moved aside first. A
 * fixed list of table-creating and column-altering statements then runs, and each tolerates having
 * been applied before. Besides the entity sets, the context can undo pending tracked changes,
 * report whether any are pending, and turn a coin's recorded amounts into a list of changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.LocalDatabase;

using System.IO;

namespace CryptoApp.Services.LocalDatabase
{
    public class CryptoDBContext : DbContext, ICryptoDBContext
    {
        public DbSet<DbPublicKeyEntry> PublicKeyEntries { get; set; }
        public DbSet<DbTrackedAsset> TrackedAssets { get; set; }
        public DbSet<DbUserAddedAsset> UserAddedAssets { get; set; }
        public DbSet<DbExchangeConnection> ExchangeConnections { get; set; }
        public DbSet<DbBlockchainConnection> BlockchainConnections { get; set; }
        public DbSet<DbBlockchainAsset> BlockchainAssets { get; set; }
        public DbSet<DbExchangeAsset> ExchangeAssets { get; set; }
        public DbSet<DbPendingOrder> PendingOrders { get; set; }
        public DbSet<DbHistoricOrder> HistoricOrders { get; set; }
        public DbSet<DbSnapshotEntry> SnapshotEntries { get; set; }
        public DbSet<DbAssetTarget> AssetTargets { get; set; }
        public DbSet<DbUserData> UserDatas { get; set; }
        public DbSet<DbBankTransaction> BankTransactions { get; set; }
        public DbSet<DbBankCsvProfile> BankCsvProfiles { get; set; }
        public DbSet<DbBankTransactionCategory> BankTransactionCategories { get; set; }
        public DbSet<DbCoinHistoryEntry> CoinHistoryEntries { get; set; }
        public DbSet<DbCacheEntry> CacheEntries { get; set; }
        public DbSet<DbMarginSnapshot> MarginSnapshots { get; set; }

        public string DbPath { get; }
        public string DbFolder { get; }

        /// <summary>
        /// Runs when the context first needs its options, which here is the first Database call in
        /// InitializeDatabase, so DbPath must already be assigned by then.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($"Data Source={DbPath}");
            base.OnConfiguring(optionsBuilder);
        }

        /// <summary>
        /// Construction opens the database at once. Errors from creating the folder, or from
        /// EnsureCreated other than the handled ones, leave the constructor as exceptions.
        /// </summary>
        public CryptoDBContext(string dbPath)
        {
            DbPath = dbPath;

            // Path.GetDirectoryName returns null or empty for a bare file name: such a file is in
            // the current folder, so there is no folder to create.
            string folder = Path.GetDirectoryName(DbPath);
            DbFolder = folder;
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            InitializeDatabase();
        }

        /// <summary>
        /// EnsureCreated only builds the schema for a database without tables, so an existing file
        /// from an older model keeps its old layout; AddMissingTable runs afterwards on every start
        /// to add what later models need.
        /// </summary>
        private void InitializeDatabase()
        {
            try
            {
                Database.EnsureCreated();
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 11 || ex.SqliteErrorCode == 26)
            {
                // For either of these two SQLite error codes the file is moved aside and creation
                // is retried once; if the retry fails too, its exception leaves the constructor.
                HandleCorruptedDatabase();
                Database.EnsureCreated();
            }
            catch (SqliteException ex) when (ex.Message.Contains("already exists"))
            {
            }
            // Reached after success or after an "already exists" error, which is ignored; the
            // schema steps below run in both cases.
            AddMissingTable();
        }

        /// <summary>
        /// Renames the file to its own path plus .corrupted_ and a yyyyMMdd_HHmmss timestamp, so
        /// EnsureCreated can then start a new empty file. If the rename fails, for example because
        /// a backup of that name already exists, the file is deleted instead. A failed delete is
        /// ignored, and the retry then runs against the file as it is.
        /// </summary>
        private void HandleCorruptedDatabase()
        {
            try
            {
                string backupPath = DbPath + ".corrupted_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                if (File.Exists(DbPath))
                {
                    File.Move(DbPath, backupPath);
                }
            }
            catch
            {
                try
                {
                    File.Delete(DbPath);
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Hides rather than overrides DbContext.Dispose and only forwards to it, so disposal is
        /// the same through either reference type.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Undoes pending tracked changes in memory only; nothing is sent to the database. Edited
        /// entities get their loaded values copied back before being marked unchanged, so the
        /// objects themselves show the old data again. New entities are dropped from tracking, and
        /// entities marked for deletion stay as they were.
        /// </summary>
        public void RollBack()
        {
            // Copying the entries to a list first keeps the loop independent of the state changes
            // it makes.
            var changedEntries = ChangeTracker.Entries().Where(x => x.State != EntityState.Unchanged).ToList();

            foreach (var entry in changedEntries)
            {
                switch (entry.State)
                {
                    case EntityState.Modified:
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                        break;
                    case EntityState.Added:
                        entry.State = EntityState.Detached;
                        break;
                    case EntityState.Deleted:
                        entry.State = EntityState.Unchanged;
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Brings an existing file up to the current schema and runs on every start, so each
        /// statement must be repeatable. Tables are added either with CREATE TABLE IF NOT EXISTS or
        /// by probing with a SELECT and creating the table only when the error says no such table;
        /// any other error is ignored. Each statement sits in its own try, so one failure does not
        /// stop the rest.
        /// </summary>
        private void AddMissingTable()
        {
            try
            {
                // The amount columns are TEXT with a '0.0' default, in line with the SQLite
                // provider storing decimal values as text, so rows written here without values
                // read as zero.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS 'MarginSnapshots' (
                        'Id' INTEGER NOT NULL CONSTRAINT 'PK_MarginSnapshots' PRIMARY KEY AUTOINCREMENT,
                        'RecordDate' DATETIME NOT NULL,
                        'Exchange' TEXT NULL,
                        'Equity' TEXT NOT NULL DEFAULT '0.0',
                        'RequiredEquity' TEXT NOT NULL DEFAULT '0.0',
                        'NetEquityMargin' TEXT NOT NULL DEFAULT '0.0',
                        'TotalPnl' TEXT NOT NULL DEFAULT '0.0',
                        'FundingCost' TEXT NOT NULL DEFAULT '0.0',
                        'PositionValue' TEXT NOT NULL DEFAULT '0.0',
                        'CollateralValue' TEXT NOT NULL DEFAULT '0.0'
                    );");
            }
            catch (Exception e)
            {
            }
            try
            {
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS 'AssetTargets' (
                        'Id' INTEGER NOT NULL CONSTRAINT 'PK_AssetTargets' PRIMARY KEY AUTOINCREMENT,
                        'Symbol' TEXT NULL,
                        'Price' REAL NOT NULL DEFAULT 0,
                        'CoinCount' REAL NOT NULL DEFAULT 0
                    );");
            }
            catch (Exception e)
            {
            }
            try
            {
                // ExecuteSqlRaw runs the SELECT only to learn whether the table exists; the
                // returned count is discarded.
                Database.ExecuteSqlRaw("SELECT * FROM CacheEntries").ToString();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("no such table"))
                {
                    string sql = @"
                CREATE TABLE 'CacheEntries' (
                    'Id' INTEGER NOT NULL CONSTRAINT 'PK_CacheEntries' PRIMARY KEY AUTOINCREMENT,
                    'Key' TEXT NOT NULL,
                    'Value' TEXT NOT NULL,
                    'Expiration' DATETIME NOT NULL
                );";
                    Database.ExecuteSqlRaw(sql);
                }
            }
            try
            {
                Database.ExecuteSqlRaw("SELECT * FROM UserDatas", "").ToString();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("no such table"))
                {
                    Database.ExecuteSqlRaw("CREATE TABLE 'UserDatas' ('Name'  TEXT NOT NULL UNIQUE, 'Value' TEXT, PRIMARY KEY('Name')); ", "");
                }
            }

            // Created before BankTransactions, whose CategoryId foreign key points at this table.
            try
            {
                Database.ExecuteSqlRaw("SELECT * FROM BankTransactionCategories", "").ToString();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("no such table"))
                {
                    string sql = @"
                        CREATE TABLE 'BankTransactionCategories' (
                            'Id' INTEGER NOT NULL CONSTRAINT 'PK_BankTransactionCategories' PRIMARY KEY AUTOINCREMENT,
                            'Name' TEXT NULL,
                            'Icon' TEXT NULL,
                            'Color' TEXT NULL,
                            'Description' TEXT NULL
                        )";
                    Database.ExecuteSqlRaw(sql, "");
                }
            }
            try
            {
                Database.ExecuteSqlRaw("SELECT * FROM BankTransactions", "").ToString();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("no such table"))
                {
                    string sql = @"
                            CREATE TABLE 'BankTransactions' (
                                'Id' INTEGER NOT NULL CONSTRAINT 'PK_BankTransactions' PRIMARY KEY AUTOINCREMENT,
                                'Date' TEXT NOT NULL,
                                'Description' TEXT NULL,
                                'Amount' TEXT NOT NULL,
                                'Notes' TEXT NULL,
                                'Bank' TEXT NULL,
                                'Currency' TEXT NULL,
                                'CategoryId' INTEGER NULL,
                                CONSTRAINT 'FK_BankTransactions_BankTransactionCategories_CategoryId' FOREIGN KEY('CategoryId') REFERENCES 'BankTransactionCategories'('Id')
                            )";
                    Database.ExecuteSqlRaw(sql, "");
                }
            }
            try
            {
                Database.ExecuteSqlRaw("SELECT * FROM CoinHistoryEntries", "").ToString();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("no such table"))
                {
                    // The index on coin id and descending date serves per-coin lookups ordered by
                    // date, such as GetCoinChangesForCrypto; both statements run in the one call.
                    string sql = @"
                            CREATE TABLE CoinHistoryEntries (
                                'RecordID' INTEGER PRIMARY KEY AUTOINCREMENT,
                                'CoingeckoApiId' TEXT NOT NULL,
                                'Amount' REAL NOT NULL,
                                'ValueInUSD' REAL NOT NULL,
                                'RecordDate' DATETIME NOT NULL
                            );

                            CREATE INDEX idx_CoingeckoApiId_RecordDate ON CoinHistoryEntries (CoingeckoApiId, RecordDate DESC);
                            ";
                    Database.ExecuteSqlRaw(sql, "");
                }
            }
            try
            {
                Database.ExecuteSqlRaw("SELECT * FROM BankCsvProfiles", "").ToString();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("no such table"))
                {
                    Database.ExecuteSqlRaw("CREATE TABLE 'BankCsvProfiles'( 'Id'  INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, 'Name'  TEXT,   'Config'    TEXT,   'Separator'    TEXT ); ", "");

                }
            }


            //------------------------------------------- Update Existing Databases -----------------------------------------------------------
            try
            {
                // Each ALTER adds a column that files from older models lack; once the column
                // exists, SQLite rejects a second add and the error is ignored, which keeps these
                // steps repeatable.
                Database.ExecuteSqlRaw("ALTER TABLE 'TrackedAssets' ADD CoingeckoApiId TEXT ; ", "").ToString();
            }
            catch (Exception ex)
            {
            }

            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'UserAddedAssets' ADD CoingeckoApiId TEXT ; ", "").ToString();
            }
            catch (Exception ex)
            {
            }
            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'UserAddedAssets' ADD Blockchain TEXT ; ", "").ToString();
            }
            catch (Exception ex)
            {
            }
            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'UserAddedAssets' ADD Logo TEXT ; ", "").ToString();
            }
            catch (Exception ex)
            {
            }
            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'BlockchainAssets' ADD CoingeckoApiId TEXT ; ", "").ToString();
            }
            catch (Exception ex)
            {
            }

            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'BlockchainAssets' ADD Data TEXT ; ", "").ToString();
            }
            catch (Exception ex)
            {
            }
            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'BlockchainAssets' ADD Blockchain TEXT ; ", "").ToString();
            }
            catch (Exception ex)
            {
            }
            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'BlockchainAssets' ADD Logo TEXT ; ", "").ToString();
            }
            catch (Exception ex)
            {
            }
            try
            {
                // SQLite only accepts a NOT NULL column added to an existing table if it has a
                // non-null default, so existing rows start with a coin count of 0.
                Database.ExecuteSqlRaw("ALTER TABLE 'BlockchainAssets' ADD CoinCount REAL NOT NULL DEFAULT 0; ", "").ToString();
            }
            catch (Exception ex)
            {
            }

            try
            {
                // Drops a column the model no longer maps; when it is already gone, the error is
                // ignored.
                Database.ExecuteSqlRaw("ALTER TABLE 'BlockchainAssets' DROP COLUMN 'Balance';").ToString();
            }
            catch (Exception ex)
            {
            }

            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'ExchangeAssets' ADD Blockchain TEXT ; ", "").ToString();
            }
            catch (Exception ex)
            {
            }
            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'ExchangeAssets' ADD CoingeckoApiId TEXT ; ", "").ToString();
            }
            catch (Exception ex)
            {
            }

            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'ExchangeAssets' ADD Logo TEXT ; ", "").ToString();
            }
            catch (Exception ex)
            {
            }

            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'ExchangeAssets' DROP COLUMN 'DownSideValue';").ToString();
            }
            catch (Exception ex)
            {
            }
            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'ExchangeAssets' DROP COLUMN 'UpSideValue';").ToString();
            }
            catch (Exception ex)
            {
            }
            try
            {
                // Tables made by the CREATE above already have these columns, so these ALTERs only
                // matter for older AssetTargets tables; otherwise they fail and are ignored.
                Database.ExecuteSqlRaw("ALTER TABLE 'AssetTargets' ADD 'Price' REAL NOT NULL DEFAULT 0;");
            }
            catch (Exception ex)
            {

            }

            try
            {
                Database.ExecuteSqlRaw("ALTER TABLE 'AssetTargets' ADD 'CoinCount' REAL NOT NULL DEFAULT 0;");
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// True when SaveChanges would write something, that is when any tracked entity is added,
        /// modified or deleted; unchanged and detached entities do not count.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            return ChangeTracker.Entries().Any(e => e.State == EntityState.Added || e.State == EntityState.Deleted || e.State == EntityState.Modified);
        }
        /// <summary>
        /// Loads the coin's full history sorted by date and compares each record with the one
        /// before it, keeping only non-zero differences. Amounts 1, 1, 3, 2 give two changes: +2
        /// with new amount 3 and -1 with new amount 2. With no records or one record the list is
        /// empty, because the first record has no predecessor.
        /// </summary>
        public List<AssetChange> GetCoinChangesForCrypto(string coingeckoApiId)
        {
            List<DbCoinHistoryEntry> entries = CoinHistoryEntries.Where(ch => ch.CoingeckoApiId == coingeckoApiId).OrderBy(ch => ch.RecordDate).ToList();

            List<AssetChange> changes = new List<AssetChange>();

            for (int i = 1; i < entries.Count; i++)
            {
                var previous = entries[i - 1];
                var current = entries[i];

                AssetChange change = new AssetChange
                {
                    CoingeckoApiId = coingeckoApiId,
                    Date = current.RecordDate,
                    NewAmount = current.Amount,
                    AmountChanged = current.Amount - previous.Amount
                };

                if (change.AmountChanged != 0) changes.Add(change);
            }

            return changes;
        }
    }
}
