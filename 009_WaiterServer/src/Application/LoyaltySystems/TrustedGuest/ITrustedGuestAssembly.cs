namespace WaiterServer.Application.LoyaltySystems.TrustedGuest
{
    /// <summary>
    /// The external TrustedGuest.dll (loaded from the data-storage directory) that decodes the
    /// guests' scanned codes.
    /// </summary>
    public interface ITrustedGuestAssembly
    {
        /// <summary>False when the library is not there; the loyalty system is then used unwrapped.</summary>
        bool TryInitialize();
        (TrustedGuestAssemblyDecodeStatus status, string? decodedValue) DecodeValue(string encodedValue);
    }

    /// <summary>The status names the library returns; any other name fails to parse.</summary>
    public enum TrustedGuestAssemblyDecodeStatus
    {
        INVALID_INVALID,
        CODE_EXPIRED,
        INCORRECT_TIME,
        SUCCESS
    }
}
