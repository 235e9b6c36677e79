/*
 * Process-wide settings held in static properties; until assigned they are null, false or
 * Guid.Empty, and any code can overwrite them.
 */
using System;

namespace Brarovo.Front.Api.Fenvera.Core
{
    public static class StaticConfig
    {
        public static string PaymentName { get; set; }
        public static string CertificatePaymentTypeName { get; set; }
        public static bool IsCertificatePlugin { get; set; }
        public static Guid TerminalGroupId { get; set; }
        public static bool IsAddGuestIconEnabled { get; set; }
    }
}
