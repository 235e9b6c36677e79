using WaiterServer.Shared;

namespace WaiterServer.Infrastructure.ConfigJson;

/// <summary>
/// Общие настройки на вкладке "Внешняя лояльность".
/// </summary>
public record Loyalty
{
    /// <summary>
    /// All three sections are created up front so callers can read nested settings without null
    /// checks on a default instance.
    /// </summary>
    public Loyalty()
    {
        CardLoyalty = new CardLoyaltySystem();
        ExternalLoyalty = new ExternalLoyaltyConfiguration();
        LoyaltyPlant = new LoyaltyPlantSystem();
    }

    #region Props

    /// <summary>
    /// Настройки системы лояльности Card5.
    /// </summary>
    [NameInLog("Card loyalty")]
    public CardLoyaltySystem CardLoyalty { get; set; }

    /// <summary>
    /// Настройки внешней лояльности.
    /// </summary>
    [NameInLog("External Loyalty")]
    public ExternalLoyaltyConfiguration ExternalLoyalty { get; set; }

    /// <summary>
    /// Настройки системы LoyaltyPlant.
    /// </summary>
    [NameInLog("Loyalty Plant")]
    public LoyaltyPlantSystem LoyaltyPlant { get; set; }

    #endregion
}
