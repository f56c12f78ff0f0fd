/*
 * Named key and secret pair. Logo resolves an image from Name through Tools.GetLogo, with a
 * packaged question-mark image as the fallback.
 */
namespace CryptoApp.Services.DataObjects;

public class DbExchangeConnection
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Key { get; set; }
    public string Secret { get; set; }

    public string Logo
    {
        get
        {
            return Tools.GetLogo(Name, "pack://application:,,,/Resources/BlockchainLogo/QuestionMark.png");
        }
    }
}
