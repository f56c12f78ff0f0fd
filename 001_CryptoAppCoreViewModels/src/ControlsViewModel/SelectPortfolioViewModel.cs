/*
 * Popup that keeps the list of portfolio database files and switches the active one. The
 * constructor runs Init, which creates the folder and reinstalls the bundled demo database. Init
 * then loads the JSON config, or starts an empty one, and merges in every .db file in the folder.
 * It makes sure a non-demo entry exists and picks a selection. Validate loads the selected
 * database through the IDBContextWrapper service, saves the list and broadcasts "SwitchPortfolio".
 * PortfolioConfig.SelectedPortfolio is the entry picked in the list, while CurrentPortfolio is the
 * one treated as loaded; IsDemoPortfolio follows CurrentPortfolio.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public partial class SelectPortfolioViewModel : PopupDataContextBaseViewModel
    {
        private const string DemoPortfolioFileName = "DemoPortfolio.db";

        /// <summary>
        /// The demo copy sits in App.DbFolder, so the folder scan in LoadOrCreateAppConfig lists it
        /// like any other .db file.
        /// </summary>
        private string DemoPortfolioPath = System.IO.Path.Join(App.DbFolder, DemoPortfolioFileName);

        /// <summary>
        /// The config file has no ".db" extension, so the "*.db" scan never adds it as a portfolio.
        /// </summary>
        private string dbListFilePath;

        /// <summary>
        /// Returns true if the app doesn't find the AppConfig. It is then the first time the app has be launched.
        /// </summary>
        public bool AppFirstStart { get; set; }

        [ObservableProperty]
        private PortfolioConfig portfolioConfig;

        [ObservableProperty]
        private PortfolioItemViewModel currentPortfolio;

        [ObservableProperty]
        private bool isDemoPortfolio;

        public SelectPortfolioViewModel()
        {
            this.Message = string.Format("Portfolio databases in {0} are automatically added to this list.", App.DbFolder);
            dbListFilePath = System.IO.Path.Join(App.DbFolder, "PortfolioConfig");
            // Init runs during construction, so App.DbFolder must already be set when this view
            // model is created.
            Init();
        }

        /// <summary>
        /// Load app config then select the default portfolio (either the onlye created one(s) or the demo one).
        /// </summary>
        public void Init()
        {
            IsLoading = true;
            if (!Directory.Exists(App.DbFolder))
            {
                Directory.CreateDirectory(App.DbFolder);
            }

            //Initialise the demo portfolio even if no other portfolio is available.
            try
            {
                string sourceDemoPath = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "Resources", DemoPortfolioFileName);

                if (System.IO.File.Exists(sourceDemoPath))
                {
                    // Overwriting resets the demo to the bundled file on every start, discarding
                    // changes made to it. Leftover -wal and -shm files beside the old copy are
                    // then removed so they do not sit next to the fresh copy.
                    System.IO.File.Copy(sourceDemoPath, DemoPortfolioPath, overwrite: true);

                    foreach (string sidecar in new[] { DemoPortfolioPath + "-wal", DemoPortfolioPath + "-shm" })
                    {
                        if (System.IO.File.Exists(sidecar)) System.IO.File.Delete(sidecar);
                    }
                }
                else
                {
                    // A missing bundle is only reported; Init carries on without a demo file.
                    WeakReferenceMessenger.Default.Send(new ErrorMessage(
                        new System.IO.FileNotFoundException("Bundled demo portfolio not found.", sourceDemoPath),
                        "Bundled demo portfolio missing at " + sourceDemoPath));
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error while installing the demo portfolio"));
            }

            LoadOrCreateAppConfig();

            /* Always keep a portfolio besides the demo one in the config. */
            if (PortfolioConfig.Portfolios.Count == 1 && PortfolioConfig.Portfolios.FirstOrDefault(p => p.DBPath == DemoPortfolioPath) is not null)
            {
                AddNewPortfolio();
            }

            //If the list doesn't have any default portfolio, use the first one that is not the demo portfolio.
            if (PortfolioConfig.SelectedPortfolio == null)
            {
                // The fallback skips the demo entry. If no other entry exists, SelectedPortfolio
                // stays null and Validate asks the user to pick one.
                PortfolioConfig.SelectedPortfolio = PortfolioConfig.Portfolios.FirstOrDefault(p => p.DBPath != DemoPortfolioPath);
            }

            // Because CurrentPortfolio equals the selection, a Validate with no change of
            // selection only saves the list and closes, without calling LoadNewDB.
            CurrentPortfolio = PortfolioConfig.SelectedPortfolio;
            IsLoading = false;
        }

        private void LoadOrCreateAppConfig()
        {
            try
            {
                // A missing config file is the only case that counts as a first start.
                if (!System.IO.File.Exists(dbListFilePath))
                {
                    PortfolioConfig = new PortfolioConfig();
                    PortfolioConfig.Portfolios = new ObservableCollection<PortfolioItemViewModel>();
                    AppFirstStart = true;
                }
                else
                {
                    AppFirstStart = false;
                    string jsonString = System.IO.File.ReadAllText(dbListFilePath);

                    // An existing config replaces the whole object, including the saved selection;
                    // AppFirstStart is true only when no config file was found. An empty or
                    // unreadable file gives an empty list, which the folder scan below fills.
                    try { PortfolioConfig = JsonConvert.DeserializeObject<PortfolioConfig>(jsonString); }
                    catch (JsonException ex) { WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "LoadOrCreateAppConfig: Error while reading AppConfig")); }
                    PortfolioConfig ??= new PortfolioConfig() { Portfolios = new ObservableCollection<PortfolioItemViewModel>() };

                    // The saved selection is read as a copy of its list entry; the entry itself is
                    // used, so deleting or renaming the selection acts on the list.
                    PortfolioConfig.SelectedPortfolio = PortfolioConfig.Portfolios.FirstOrDefault(p => p.DBPath == PortfolioConfig.SelectedPortfolio?.DBPath) ?? PortfolioConfig.SelectedPortfolio;
                }

                //Populate list with db files not declared in json
                string[] files = System.IO.Directory.GetFiles(App.DbFolder, "*.db", System.IO.SearchOption.TopDirectoryOnly);
                // Matching is by exact path string. Example: "…\Portfolio2.db" is added with Name
                // "Portfolio2", and Replace removes every ".db" in the file name.
                foreach (var dbFile in files)
                {
                    if (!PortfolioConfig.Portfolios.Where(p => p.DBPath == dbFile).Any())
                    {
                        PortfolioConfig.Portfolios.Add(new PortfolioItemViewModel()
                        {
                            Name = Path.GetFileName(dbFile).Replace(".db", ""),
                            DBPath = dbFile,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one during the folder scan, is reported and leaves
                // PortfolioConfig as it was set at that point.
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "LoadOrCreateAppConfig: Error while loading AppConfig"));
            }
        }

        /// <summary>
        /// Serializes the whole config, saved selection included. On failure it logs the target
        /// path and the JSON text before reporting the error.
        /// </summary>
        private void SavePortfolioList()
        {
            string jsonString = string.Empty;
            try
            {
                jsonString = JsonConvert.SerializeObject(PortfolioConfig);
                System.IO.File.WriteAllText(dbListFilePath, jsonString);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new LogMessage("SavePortfolioList dbListFilePath = " + dbListFilePath));
                WeakReferenceMessenger.Default.Send(new LogMessage("SavePortfolioList jsonString = " + jsonString));
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "SavePortfolioList: Error while saving the portfolio list"));
            }
        }

        public async override Task Validate()
        {
            if (PortfolioConfig.SelectedPortfolio == null)
            {
                ErrorMessage = "Select a portfolio";
                return;
            }

            // This is a reference comparison. It holds because Init and LoadOrCreateAppConfig make
            // both values point at the same list entry.
            if (CurrentPortfolio == PortfolioConfig.SelectedPortfolio)
            {
                ErrorMessage = string.Empty;
                SavePortfolioList();
                base.Validate();
                return;
            }

            IsLoading = true;

            // CurrentPortfolio is updated before loading and put back when loading fails; the list
            // is saved only after a good load.
            var previousPortfolio = CurrentPortfolio;
            CurrentPortfolio = PortfolioConfig.SelectedPortfolio;

            // An entry without a path gets one built from its Name with no extension added, e.g.
            // Name "Savings" gives DbFolder\Savings.
            if (string.IsNullOrEmpty(PortfolioConfig.SelectedPortfolio.DBPath))
            {
                PortfolioConfig.SelectedPortfolio.DBPath = System.IO.Path.Join(App.DbFolder, PortfolioConfig.SelectedPortfolio.Name);
            }

            try
            {
                // Any exception from the load is treated as an unreadable file. CurrentPortfolio
                // is restored, the list is not saved and the popup stays open.
                Ioc.Default.GetService<IDBContextWrapper>().LoadNewDB(PortfolioConfig.SelectedPortfolio.DBPath);
            }
            catch (System.Exception)
            {
                CurrentPortfolio = previousPortfolio;
                ErrorMessage = "This file is not a database.";
                IsLoading = false;
                return;
            }

            SavePortfolioList();

            // Listeners receive "SwitchPortfolio" only after the new database has loaded and the
            // list has been saved.
            WeakReferenceMessenger.Default.Send(new TriggerMessage(this, "SwitchPortfolio"));
            WeakReferenceMessenger.Default.Send(new LogMessage("SwitchPortfolio: " + PortfolioConfig.SelectedPortfolio.Name));
            Tracking.Track("portfolio_switched", new
            {
                portfolio_name = PortfolioConfig.SelectedPortfolio.Name
            });

            ErrorMessage = String.Empty;
            base.Validate();
        }

        public void AddNewPortfolio()
        {
            System.IO.Directory.GetFiles(App.DbFolder, "*.db", System.IO.SearchOption.TopDirectoryOnly);

            // Tries Portfolio1.db through Portfolio999.db and takes the first name with no file on
            // disk and no list entry. For example, if Portfolio1.db exists, Portfolio2 is added.
            // When every name is taken, nothing is added.
            for (int i = 1; i < 1000; i++)
            {
                string dbName = $"Portfolio{i}.db";
                string dbPath = System.IO.Path.Join(App.DbFolder, dbName);
                if (!System.IO.File.Exists(dbPath) && !PortfolioConfig.Portfolios.Any(p => p.DBPath == dbPath))
                {
                    PortfolioItemViewModel p = new PortfolioItemViewModel()
                    {
                        Name = dbName.Replace(".db", ""),
                        DBPath = dbPath,
                        Description = "No description",
                    };
                    PortfolioConfig.Portfolios.Add(p);

                    break;
                }
            }
        }

        /// <summary>
        /// Adds an entry pointing at the given path wherever it is, without checking for a
        /// duplicate and without saving. The list is written on the next Validate or
        /// DeletePortfolio.
        /// </summary>
        public void ImportPortfolio(string fileName)
        {
            PortfolioItemViewModel p = new PortfolioItemViewModel()
            {
                Name = Path.GetFileName(fileName).Replace(".db", ""),
                DBPath = fileName,
                Description = "No description",
            };
            PortfolioConfig.Portfolios.Add(p);
        }

        /// <summary>
        /// Removes the selected entry from the list and saves. The database file stays on disk, and
        /// SelectedPortfolio itself is not cleared here.
        /// </summary>
        public void DeletePortfolio()
        {
            PortfolioConfig.Portfolios.Remove(PortfolioConfig.SelectedPortfolio);
            SavePortfolioList();
        }

        public void OpenFileLocation()
        {
            // With UseShellExecute the shell opens the folder path with the system's default
            // handler.
            string folder = Path.GetDirectoryName(PortfolioConfig.SelectedPortfolio.DBPath);

            Process.Start(
                new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
        }

        partial void OnCurrentPortfolioChanged(PortfolioItemViewModel value)
        {
            // The demo check ignores case, unlike the exact path matches used elsewhere in this
            // class.
            IsDemoPortfolio = value != null && string.Equals(value.DBPath, DemoPortfolioPath, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Json.NET serializes SelectedPortfolio as a full copy of its entry. LoadOrCreateAppConfig
    /// therefore re-points it at the matching list item after reading.
    /// </summary>
    public class PortfolioConfig : ObservableObject
    {
        private ObservableCollection<PortfolioItemViewModel>  portfolios;

        public ObservableCollection<PortfolioItemViewModel> Portfolios
        {
            get { return portfolios; }
            set { SetProperty(ref portfolios, value); }
        }

        private PortfolioItemViewModel selectedPortfolio;

        public PortfolioItemViewModel SelectedPortfolio
        {
            get { return selectedPortfolio; }
            set { SetProperty(ref selectedPortfolio, value); }
        }

    }

    /// <summary>
    /// One list entry. DBPath is the key every lookup and comparison in SelectPortfolioViewModel
    /// uses, and the Name is only for display.
    /// </summary>
    public class PortfolioItemViewModel : ObservableObject
    {
        private string name;

        public string Name
        {
            get { return name; }
            set { SetProperty(ref name, value); }
        }

        private string description;

        public string Description
        {
            get { return description; }
            set { SetProperty(ref description, value); }
        }

        private string dBPath;

        public string DBPath
        {
            get { return dBPath; }
            set { SetProperty(ref dBPath, value); }
        }
    }
}
