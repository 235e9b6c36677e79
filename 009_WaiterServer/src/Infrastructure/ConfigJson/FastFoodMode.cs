using System.Text.Json.Serialization;
using WaiterServer.Shared;

namespace WaiterServer.Infrastructure.ConfigJson;

public record FastFoodMode
{
    #region Props

    private string sectionName = string.Empty;

    private int tableNumber;

    /// <summary>
    /// Имя секции по умолчанию.
    /// </summary>
    [NameInLog("Default section name")]
    public string SectionName
    {
        get => sectionName;
        set => sectionName = value;
    }

    /// <summary>
    /// Номер стола по умолчанию, на который будет оформлен заказ.
    /// </summary>
    [NameInLog("Default table number")]
    public int TableNumber
    {
        get => tableNumber;
        set => tableNumber = value;
    }

    /// <summary>
    /// Определяет, нужно ли игнорировать состояние стола при открытии страницы заказа.
    /// </summary>
    [JsonIgnore]
    public bool Enabled => TableNumber != 0 && !string.IsNullOrWhiteSpace(SectionName);

    #endregion
}
