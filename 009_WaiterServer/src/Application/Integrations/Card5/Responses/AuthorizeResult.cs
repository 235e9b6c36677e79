/*
 * Guest search reply: user data plus card number, used to build Card5Client.
 */
using WaiterServer.Application.Integrations.Card5.Dto;

namespace WaiterServer.Application.Integrations.Card5.Responses;

public record AuthorizeResult(Card5UserData UserData, string CardNumber);
