/*
 * Plain data holder for a named value with optional formatting, comment, icon, type, sub-item list
 * and selection. It raises no change notifications, so later property changes are not pushed to
 * bound controls.
 */
using CryptoApp.Services.DataObjects;
using System.Collections.ObjectModel;

namespace CryptoApp.Core.ViewModels.ObjectViewModel;

/// <summary>
/// Classic viewmodel that drives lots of controls.
/// </summary>
public class SimpleItemViewModel
{
    public SimpleItemViewModel()
    {

    }

    public SimpleItemViewModel(string name, string value)
    {
        Name = name;
        FormatedValue = value;
    }

    /// <summary>
    /// Chains to the name/value constructor, so the string lands in FormatedValue, then attaches
    /// the sub-item list and its preselected entry.
    /// </summary>
    public SimpleItemViewModel(string name, string value, ObservableCollection<SimpleItemViewModel> columnLists, SimpleItemViewModel simpleItemViewModel)
        : this(name, value)
    {
        SubItems = columnLists;
        SelectedSubItem = simpleItemViewModel;
    }

    public SimpleItemViewModel(string name, decimal value, string formatedValue, string comment, string icon)
    {
        Name = name;
        ValueNumeric = value;
        FormatedValue = formatedValue;
        Comment = comment;
        Icon = icon;
    }

    /// <summary>
    /// Chains to the five-argument constructor with comment and icon left null, then sets Type.
    /// </summary>
    public SimpleItemViewModel(string name, decimal value, string formatedValue, string type = null)
        : this(name, value, formatedValue, null, null)
    {
        Type = type;
    }

    public string Name { get; set; }

    public string Type { get; set; }

    public string Comment { get; set; }

    public string FormatedValue { get; set; }
    public string Icon { get; set; }

    public decimal ValueNumeric { get; set; }
    public int ValueInt { get; set; }

    public DbAsset Model { get; set; }

    public DateTime? Date { get; set; }

    //Select SubItem - for example, a city of a country of a continent
    public ObservableCollection<SimpleItemViewModel> SubItems { get; set; }
    public SimpleItemViewModel SelectedSubItem { get; set; }

    /// <summary>
    /// Style and SubItem can be set only from inside this assembly. No constructor sets ValueInt,
    /// Date, Model or IsSelected.
    /// </summary>
    public string Style { get; internal set; }
    public object SubItem { get; internal set; }
    public bool IsSelected
	{
		get;
		set;
	}
}
