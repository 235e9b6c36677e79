/*
 * Record holding a single error message string.
 */
namespace WaiterServer.Application.Integrations.Card5.Dto
{
    public record BadRequestResponseDto(string ErrorMessage);
}
