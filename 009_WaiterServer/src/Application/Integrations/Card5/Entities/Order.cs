using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using WaiterServer.Application.Utils;

namespace WaiterServer.Application.Integrations.Card5.Entities;

/// <summary>
/// Модель заказа карты 5
/// </summary>
public sealed class Order
{
    /// <summary>
    /// Id Заказа
    /// </summary>
    public Guid Id { get; set; }
    
    /// <summary>
    /// Название группы касс
    /// </summary>
    public string PointOfSaleGroupName { get; set; }
    
    /// <summary>
    /// Id типа заказа
    /// </summary>
    public Guid? OrderTypeId { get; set; }
    
    /// <summary>
    /// Номер заказа
    /// </summary>
    public int Number { get; set; }
    
    /// <summary>
    /// Время открытия заказа
    /// </summary>
    [JsonDateTimeFormat]
    [JsonPropertyName("openTimeString")]
    public DateTime OpenTime { get; set; }
    
    /// <summary>
    /// Время закрытия заказа
    /// </summary>
    [JsonDateTimeFormat]
    [JsonPropertyName("closeTimeString")]
    public DateTime? CloseTime { get; set; }
    
    /// <summary>
    /// Блюда
    /// </summary>
    public IReadOnlyList<OrderItem> Items { get; set; } = Array.Empty<OrderItem>();
}
