using System.Net.Http;
using Arbus.Network;

namespace WaiterServer.Application.Integrations.Card5.Endpoints;

/// <summary>
/// Получить токен аутентификации
/// </summary>
public class AccessTokenEndpoint : ApiEndpoint<string>
{
    /// <summary>
    /// Старое имя пользователя для метода
    /// </summary>
    public const string OldUserName = "braratroWaiter";

    /// <summary>
    /// Старый пароль для метода
    /// </summary>
    public const string OldPassword = "OLD_PASSWORD_PLACEHOLDER";

    /// <summary>
    /// Новое имя пользователя для метода
    /// </summary>
    public const string NewUserName = "Waiter";

    /// <summary>
    /// Новый пароль для метода
    /// </summary>
    public const string NewPassword = "NEW_PASSWORD_PLACEHOLDER";

    /// <summary>
    /// .ctor
    /// </summary>
    /// <param name="userName">Имя пользователя</param>
    /// <param name="password">Пароль пользователя</param>
    public AccessTokenEndpoint(string userName, string password)
        : base(HttpMethod.Get, $"v2/getAccessToken?userName={System.Uri.EscapeDataString(GetUserName(userName))}&password={System.Uri.EscapeDataString(GetPassword(password))}")
    {
    }

    /// <summary>
    /// .ctor с явным указанием адреса
    /// </summary>
    /// <param name="address">Точный адрес для обращения</param>
    /// <param name="userName">Имя пользователя</param>
    /// <param name="password">Пароль пользователя</param>
    public AccessTokenEndpoint(string address, string userName, string password)
        : base(HttpMethod.Get, $"{address}/api/v2/getAccessToken?userName={System.Uri.EscapeDataString(GetUserName(userName))}&password={System.Uri.EscapeDataString(GetPassword(password))}") { }

    /// <summary>
    /// An empty user name or the old one is replaced with NewUserName, so callers still holding the
    /// old login send the new one. Any other value is sent as given.
    /// </summary>
    private static string GetUserName(string userName) => string.IsNullOrEmpty(userName) || userName == OldUserName ? NewUserName : userName;

    /// <summary>
    /// The password follows the same rule: empty or OldPassword becomes NewPassword, anything else
    /// is passed through.
    /// </summary>
    private static string GetPassword(string password) => string.IsNullOrEmpty(password) || password == OldPassword ? NewPassword : password;
}
