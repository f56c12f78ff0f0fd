namespace CryptoApp.Services.Services;

public class GlobalData
{
    /// <summary>
    /// There is no JsonPropertyName, so the lowercase name itself binds to the "data" key.
    /// </summary>
    public Global data { get; set; }
}
