using System.Windows.Controls;

namespace EvneRen.UserControls;

/// <summary>
/// Interaction logic for CategoryExpensesView.xaml.
/// </summary>
public partial class CategoryExpensesView : UserControl
{
	/// <summary>
	/// Shows only a title block; it has no chart or data handling.
	/// </summary>
	public CategoryExpensesView()
	{
		InitializeComponent();
	}
}
