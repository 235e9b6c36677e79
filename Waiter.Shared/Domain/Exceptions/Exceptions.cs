/*
 * Exceptions for broken domain rules. NotFoundException derives from DomainException, so any
 * handler that catches DomainException also catches the not-found cases. The two specific
 * exceptions build their message from the identifier they are given and keep that identifier as a
 * property.
 */
namespace Waiter.Shared.Domain.Exceptions
{
    /// <summary>A rule of the domain was broken by the request; answered as 400.</summary>
    public class DomainException : Exception
    {
        public DomainException(string message) : base(message) { }
    }

    public class NotFoundException : DomainException
    {
        public NotFoundException(string message) : base(message) { }
    }

    public class ClientNotFoundException : NotFoundException
    {
        public ClientNotFoundException(string clientIdentifier)
            : base($"Client '{clientIdentifier}' not found.")
        {
            // Kept apart from Message so a handler can read the identifier without parsing text.
            ClientIdentifier = clientIdentifier;
        }

        public string ClientIdentifier { get; }
    }

    public class OrderForGuestNotFoundException : NotFoundException
    {
        public OrderForGuestNotFoundException(string clientCard)
            : base($"No open order found for the guest with card '{clientCard}'.")
        {
            ClientCard = clientCard;
        }

        public string ClientCard { get; }
    }
}
