using WaiterServer.Shared;

namespace WaiterServer.Infrastructure.ConfigJson;

/// <summary>
/// Общие настройки на вкладке "Платежи".
/// </summary>
public record Payment
{
    /// <summary>
    /// Both cash features are on by default and stay on unless the configuration turns them off.
    /// </summary>
    public Payment()
    {
        CashPaymentTypesEnabled = true;
        MoneyToBeAccountedForByWaiterEnabled = true;
    }

    #region Props

    /// <summary>
    /// Нужно ли поддерживать оплаты наличными.
    /// </summary>
    [NameInLog("Cash payment types")]
    public bool CashPaymentTypesEnabled { get; set; }

    /// <summary>
    /// Нужно ли поддерживать функционал "Деньги к учету с официанта".
    /// </summary>
    [NameInLog("Money to be accounted for by waiter")]
    public bool MoneyToBeAccountedForByWaiterEnabled { get; set; }

    #endregion
}
