/*
 * Serves the plug-in's user-facing texts as static properties. Each property is an
 * expression-bodied getter that returns the same English literal on every read, with no lookup by
 * culture or resource file. Three of them are composite format strings whose numbered placeholders
 * a caller fills with string.Format.
 */
using System.Globalization;

namespace Waiter.Shared.Resources
{
    /// <summary>Texts the plug-in shows on the front and in the guest bill.</summary>
    public static class Translate
    {
        /// <summary>Culture of the texts; null means the thread's UI culture.</summary>
        public static CultureInfo Culture { get; set; }

        /// <summary>
        /// Callers compile against these property names, including the snake_case ones, so renaming
        /// one breaks each caller. Changing a literal changes only the shown text.
        /// </summary>
        public static string active_users => "Active users:";
        public static string CardNonSufficientFunds => "Not enough funds on the card.";
        public static string close => "Close";
        public static string ContactYourManagerToGrantPermissions => "Contact your manager to grant you the permissions.";
        public static string deposit => "Deposit";
        public static string failed_to_update_menu => "Failed to update the menu.";
        public static string FiscalReceiptPrintingIsUnavailable => "Fiscal receipt printing is unavailable.";
        public static string guest => "Guest";
        public static string importantly => "Important";
        /// <summary>{0}: the menu's date.</summary>
        public static string MenuUpdated => "Menu updated: {0}.";
        public static string NotEnoughPermissions => "Not enough permissions.";
        public static string Order => "Order";
        public static string qr_title => "Scan the QR code in the waiter's app to connect";
        public static string rewards => "Rewards";
        public static string SelectInfinitive => "Select";
        public static string SelectShiftManager => "Select the shift manager";
        public static string SelectShiftManagerToReplaceYou => "Select a shift manager to replace you.";
        public static string SelectShiftManagerWhenClosingYourShift => "Select a shift manager when closing your shift.";
        public static string settings_title => "Waiter app";
        /// <summary>{0}: the payment type being added; {1}: the payment type already on the order.</summary>
        public static string TheUseOfPaymentTypeTogetherWithIsProhibited => "The use of payment type \"{0}\" together with \"{1}\" is prohibited.";
        public static string Total => "Total";
        public static string update_menu_title => "Update menu";
        public static string UpdatePluginToNewerFrontApi => "Update the waiter plug-in: this front has a newer API, some features are unavailable.";
        /// <summary>{0}: the plug-in's version.</summary>
        public static string Version => "Version {0}";
    }
}
