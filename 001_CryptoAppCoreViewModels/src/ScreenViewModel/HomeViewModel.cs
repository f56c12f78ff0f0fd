/*
 * Screen view model that only carries a fixed title string for the home page.
 */
namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public class HomeViewModel : BaseMvxViewModel
    {
        public string Title { get; set; }

        public HomeViewModel()
        {
            Title = "Le titre de la HomeViewModel";
        }
    }
}
