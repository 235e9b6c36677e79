/*
 * Immutable record of a person's name, last name and phone strings.
 */
namespace WaiterServer.Application.Integrations.Card5.Dto;

public sealed record Card5UserData(string Name, string LastName, string Phone);
