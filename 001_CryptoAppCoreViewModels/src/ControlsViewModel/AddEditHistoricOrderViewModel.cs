/*
 * Backs the popup that creates or edits a hand-entered historic order for one symbol. The
 * constructor picks add or edit mode from the order's Id, fills defaults for a new order, and sets
 * the symbol, origin flag and context on the shared DbHistoricOrder. Validate adds the order if it
 * is new, derives its USD change, saves, and broadcasts a portfolio reload. Cancel calls the
 * wrapper's RollBack before the base cancel.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class AddEditHistoricOrderViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper db;
        public bool IsAddingNewItem { get; private set; }

        public DbHistoricOrder DbHistoricOrder { get; }
        public List<string> OrderTypeList { get; private set; }
        public List<string> DirectionList { get; private set; }
        public AddEditHistoricOrderViewModel(IDBContextWrapper db, DbHistoricOrder historicOrder, string symbol)
        {
            this.db = db;
            this.DirectionList = new List<string>() { "Sell", "Buy" };
            this.OrderTypeList = new List<string>() { "Market", "Limit", "Stop" };
            // An Id of 0 marks an order not yet stored. Only then are time, type and direction
            // given defaults, so editing keeps the stored values.
            if (historicOrder.Id == 0)
            {
                this.IsAddingNewItem = true;
                ValidateButtonText = "Add";
                #pragma warning disable MVVMTK0045
                Title = $"Add new historic order for {symbol}";
                #pragma warning restore MVVMTK0045
                historicOrder.ExecutedTime = DateTime.Now;
                historicOrder.OrderType = "Market";
                historicOrder.Direction = "Buy";
            }
            else
            {
                this.IsAddingNewItem = false;
                ValidateButtonText = "Save";
                #pragma warning disable MVVMTK0045
                Title = $"Edit historic order for {symbol}";
                #pragma warning restore MVVMTK0045
            }
            this.DbHistoricOrder = historicOrder;
            // Runs in both add and edit mode: for example, symbol "BTC" gives "BTCUSD".
            this.DbHistoricOrder.Symbol = symbol + "USD";
            DbHistoricOrder.IsUserAdded= true;
            DbHistoricOrder.Context = "Exchange";
        }
        public async override Task Validate()
        {
            ErrorMessage = null;
            IsLoading = true;
            await Task.Delay(1000);
            // Only a new order is added to the set. An edited one goes straight to the USD step
            // and the save.
            if (this.IsAddingNewItem)
            {
                WeakReferenceMessenger.Default.Send(new LogMessage("Adding new HistoricOrder  " + DbHistoricOrder.Symbol));
                Tracking.Track("historic_order_added", new { symbol = DbHistoricOrder.Symbol, direction = DbHistoricOrder.Direction });
                db.Instance.HistoricOrders.Add(this.DbHistoricOrder);
            }
            // UsdChange is amount times average price, made negative for sells. For example, 2 at
            // 100 gives 200 for a Buy and -200 for a Sell. The > 0 check keeps an already negative
            // product from flipping back to positive.
            DbHistoricOrder.UsdChange = DbHistoricOrder.ExecutedAmount* DbHistoricOrder.AvgExecutedPrice;
            if(DbHistoricOrder.Direction == "Sell" && DbHistoricOrder.UsdChange > 0)
            {
                DbHistoricOrder.UsdChange = DbHistoricOrder.UsdChange * -1;
            }
            db.Instance.SaveChanges();
            // The reload is sent only after SaveChanges, so listeners read the saved order.
            WeakReferenceMessenger.Default.Send(new TriggerMessage(DbHistoricOrder, TriggerMessageType.ReloadPortfolio.ToString()));
            base.Validate();
            IsLoading = false;
        }
        public override Task Cancel()
        {
            db.Instance.RollBack();
            return base.Cancel();
        }
    }
}
