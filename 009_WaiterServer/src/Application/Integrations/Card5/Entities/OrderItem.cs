using System;
using System.Diagnostics;
using System.Text.Json.Serialization;
using WaiterServer.Application.Utils;

namespace WaiterServer.Application.Integrations.Card5.Entities;

/// <summary>
/// Модель блюда карты 5
/// </summary>
[DebuggerDisplay("{Amount} x {ProductName} ({ProductCode})")]
public sealed class OrderItem
{
    /// <summary>
    /// Id Блюда
    /// </summary>
    public Guid? Id { get; set; }
    
    /// <summary>
    /// Код блюда
    /// </summary>
    public string ProductCode { get; init; }
    
    /// <summary>
    /// Название блюда
    /// </summary>
    public string ProductName { get; init; }
    
    /// <summary>
    /// Количество
    /// </summary>
    public decimal Amount { get; init; }
    
    /// <summary>
    /// Цена
    /// </summary>
    public decimal Sum { get; set; }
    
    /// <summary>
    /// Цена с учетом скидок
    /// </summary>
    public decimal SumAfterDiscount { get; set; }
    
    /// <summary>
    /// Комментарий
    /// </summary>
    public string Comment { get; set; }
    
    /// <summary>
    /// Время печати
    /// </summary>
    [JsonDateTimeFormat]
    [JsonPropertyName("printTimeString")]
    public DateTime? PrintTime { get; set; }
    
    /// <summary>
    /// Категория
    /// </summary>
    public string ProductCategory { get; set; }
}
