/*
 * Guest reply from the Advanced server: names and phone, with no card number.
 */
namespace WaiterServer.Application.Integrations.Card5.Responses;

public record CardAdvancedResult(string FirstName, string LastName, string Phone);
