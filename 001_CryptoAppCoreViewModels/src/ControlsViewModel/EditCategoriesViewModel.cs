/*
 * Backs a popup for editing bank transaction categories. It copies the context's categories into
 * an observable list, selects the first, and offers add and delete commands that save at once and
 * rebuild the list. The color choices are the names of the public static properties of
 * System.Drawing.Color. Other pending edits to categories are written only when Validate calls
 * SaveChanges.
 */
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public partial class EditCategoriesViewModel : PopupDataContextBaseViewModel
    {
        public IDBContextWrapper Database { get; set; }
       [ObservableProperty]
        private ObservableCollection<DbBankTransactionCategory> bankTransactionCategories;

        public AsyncRelayCommand AddNewCategoryCommand { get; protected set; }
        public AsyncRelayCommand DeleteCategoryCommand { get; protected set; }

        [ObservableProperty]
        private ObservableCollection<string> colorList;

        [ObservableProperty]
        DbBankTransactionCategory selectedCategory;

        public EditCategoriesViewModel(IDBContextWrapper database) 
        {
            this.Database = database;
            this.BankTransactionCategories = new ObservableCollection<DbBankTransactionCategory>(Database.Instance.BankTransactionCategories);
            // Null when there are no categories, in which case DeleteCategory returns at once.
            this.SelectedCategory = BankTransactionCategories.FirstOrDefault();
            this.ColorList = new ObservableCollection<string>();
            this.Title = "Edit category";
            AddNewCategoryCommand = new AsyncRelayCommand(AddNewCategory);
            DeleteCategoryCommand = new AsyncRelayCommand(DeleteCategory);

            // Only property names such as "Red" are stored, not Color values.
            foreach (var propertyInfo in typeof(System.Drawing.Color).GetProperties(BindingFlags.Static | BindingFlags.Public))
            {
                ColorList.Add(propertyInfo.Name);
            }
        }

        /// <summary>
        /// Removes the selected category and saves at once, without waiting for Validate, then
        /// reloads the list and selects the first remaining category. With no selection it does
        /// nothing.
        /// </summary>
        private async Task DeleteCategory ()
        {
            if (SelectedCategory == null)
                return;
            Database.Instance.BankTransactionCategories.Remove(SelectedCategory);
            Database.Instance.SaveChanges();
            this.BankTransactionCategories = new ObservableCollection<DbBankTransactionCategory>(Database.Instance.BankTransactionCategories);
            SelectedCategory = Database.Instance.BankTransactionCategories.FirstOrDefault();
        }

        private async Task AddNewCategory()
        {
            DbBankTransactionCategory dbBankTransactionCategory = new DbBankTransactionCategory();
            dbBankTransactionCategory.Name = "New category";
            Database.Instance.BankTransactionCategories.Add(dbBankTransactionCategory);
            Database.Instance.SaveChanges();
            // The list is replaced rather than updated, so the generated property setter raises
            // the change notification for the new collection.
            this.BankTransactionCategories = new ObservableCollection<DbBankTransactionCategory>(Database.Instance.BankTransactionCategories);
            // The new category is selected directly, unlike after a delete, where the first
            // category is selected.
            SelectedCategory = dbBankTransactionCategory;
        }

        public async override Task Validate()
        {
            // Writes any pending edits to the selected or other categories before the base
            // Validate closes the popup.
            Database.Instance.SaveChanges();
            await base.Validate();
        }
    }
}
