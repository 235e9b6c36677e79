/*
 * Holds compile-time constants shared across the server: one PIN string and three integer module
 * ids.
 */
namespace WaiterServer.Infrastructure
{
    public static class Constants
    {
        public const string GodPin = "GOD_PIN_PLACEHOLDER";
        public const int WaiterServerSlotModuleId = 19007518;
        public const int WaiterServerInstanceModuleId = 19043118;
        public const int WaiterProfessionalSlotModuleId = 21107118;
    }
}
