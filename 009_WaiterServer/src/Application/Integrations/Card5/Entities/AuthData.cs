namespace WaiterServer.Application.Integrations.Card5.Entities;

/// <summary>
/// Данные для поиска гостя в 5card
/// </summary>
/// <param name="Credential"> идентификатор для поиска гостя</param>
/// <param name="SearchScope"> способ поиска гостя</param>
public sealed record AuthData(string Credential, UserSearchScope SearchScope);
