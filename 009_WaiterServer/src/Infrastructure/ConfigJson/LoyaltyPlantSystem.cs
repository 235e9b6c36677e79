using WaiterServer.Shared;

namespace WaiterServer.Infrastructure.ConfigJson;

/// <summary>
/// Общие настройки системы лояльности LoyaltyPlant.
/// </summary>
public record LoyaltyPlantSystem
{
    #region Props

    private string _url = string.Empty;

    /// <summary>
    /// Является ли система LoyaltyPlant активной.
    /// </summary>
    [NameInLog("State")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Ip сервера LoyaltyPlant.
    /// </summary>
    [NameInLog("Url")]
    public string Url
    {
        get => _url;
        set => _url = string.IsNullOrWhiteSpace(value) ? string.Empty : (value.ToLower().Contains("http") ? value : "http://" + value.ToLower());
    }

    #endregion
}
