// Stands in for the front's plug-in API: the exceptions the front throws to plug-ins.
using System;

namespace Brarovo.Front.Api.Exceptions
{
    public class FrontApiException : Exception
    {
        public FrontApiException(string message = null, Exception inner = null) : base(message, inner) { }
    }

    public class EntityNotFoundException : FrontApiException
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    /// <summary>The edited entity changed since the snapshot the edit was based on.</summary>
    public class EntityModifiedException : FrontApiException
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    /// <summary>The entity is being edited elsewhere (open on the front's screen).</summary>
    public class EntityAlreadyInUseException : FrontApiException
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class AuthenticationException : FrontApiException
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class PermissionDeniedException : FrontApiException
    {
        public PermissionDeniedException(string message, params string[] codes) : base(message) => Codes = codes;
        /// <summary>The permission codes the user lacks.</summary>
        public string[] Codes { get; }
    }

    /// <summary>The licence server has no free slot for the module.</summary>
    public class InsufficientLicenseException : FrontApiException
    {
        public InsufficientLicenseException(string message) : base(message) { }
    }

    /// <summary>Thrown by a payment system: the cashier cancelled; the front drops its pending payment.</summary>
    public class PaymentActionCancelledException : FrontApiException
    {
        public PaymentActionCancelledException(string message = "Payment action cancelled") : base(message) { }
    }

    /// <summary>Thrown by a payment system: the payment failed; the front shows the message.</summary>
    public class PaymentActionFailedException : FrontApiException
    {
        public PaymentActionFailedException(string message = "Payment action failed", string reason = null, string details = null) : base(message)
        {
            Reason = reason;
            Details = details;
        }
        public string Reason { get; }
        public string Details { get; }
    }

    public enum ExternalOperationCallingExceptionReason { OperationNotFound, TerminalNotAvailable, OperationFailed }

    public class ExternalOperationCallingException : FrontApiException
    {
        public ExternalOperationCallingException(ExternalOperationCallingExceptionReason reason, string message, Exception inner = null) : base(message, inner) => Reason = reason;
        public ExternalOperationCallingExceptionReason Reason { get; }
    }
}
