using System.Text.Json.Serialization;

namespace WaiterServer.Application.Integrations.Card5.Entities;

/// <summary>
/// Лимит на оплату бонусами
/// </summary>
public sealed class PaymentLimit
{
    /// <summary>
    /// Минимальная сумма
    /// </summary>
    public decimal MinSum { get; set; }
        
    /// <summary>
    /// Максимальная сумма
    /// </summary>
    public decimal MaxSum { get; set; }

    /// <summary>
    /// Formats with the current culture, so the separator can vary: MinSum:0,5 MaxSum:100 or
    /// MinSum:0.5 MaxSum:100.
    /// </summary>
    public override string ToString() => string.Format("MinSum:{0} MaxSum:{1}", MinSum, MaxSum);
}
