using System;

namespace WaiterServer.Application.Integrations.Card5.Entities;

/// <summary>
/// Кошелек для оплаты
/// </summary>
public sealed class WalletPayment
{
    /// <summary>
    /// Сумма для оплаты с кошелька
    /// </summary>
    public decimal Sum { get; set; }
    
    /// <summary>
    /// Айди кошелька
    /// </summary>
    public Guid WalletId { get; set; }

    #region Methods

    /// <summary>
    /// Sum is formatted with the current culture, unlike Refill, which uses the invariant culture.
    /// </summary>
    public override string ToString() => string.Format("WalletId:{0} Sum:{1}", WalletId, Sum);
    #endregion Methods
}
