using System;
using WaiterServer.Shared;

namespace WaiterServer.Infrastructure.ConfigJson;

/// <summary>
/// Общие настройки внешнего сервиса лояльности.
/// </summary>
public record ExternalLoyaltyConfiguration
{
    #region Props

    private string _url = string.Empty;

    /// <summary>
    /// Является ли внешняя лояльность активной.
    /// </summary>
    [NameInLog("State")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Адрес сервиса внешней лояльности.
    /// </summary>
    [NameInLog("Url")]
    public string Url
    {
        get => _url;
        // Normalization happens on assignment, so the stored value is always empty or has a scheme
        // and a trailing slash; a deserialized value is normalized the same way.
        set => _url = BuildValidUrl(value);
    }

    private static string BuildValidUrl(string url)
    {
        // Null or blank input becomes an empty string, so the getter never returns null.
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        url = AddProtocolIfNeeded(url);

        return AddTrailingSlashIfNeeded(url);
    }

    private static string AddProtocolIfNeeded(string url)
    {
        if (!url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
        {
            url = "http://" + url;
        }

        return url;
    }

    private static string AddTrailingSlashIfNeeded(string url)
    {
        if (!url.EndsWith("/"))
        {
            url += "/";
        }

        return url;
    }

    /// <summary>
    /// Идентификатор бонусного типа платежа.
    /// </summary>
    [NameInLog("Bonus payment type")]
    public Guid BonusPaymentTypeId { get; set; }

    /// <summary>
    /// Идентификатор типа платежа, которым можно оплатить номер внешней лояльности.
    /// </summary>
    [NameInLog("Deposit payment type")]
    public Guid DepositPaymentTypeId { get; set; }

    /// <summary>
    /// Pin sent with check-in and uncheck-in to identify the waiter in the service's request log.
    /// Has no NameInLog attribute, so it is left out of logged settings.
    /// </summary>
    public string WaiterPin { get; set; } = "12344321";

    #endregion
}
