// Stands in for the front's plug-in API: the front's dialogs and operation contexts.
using System.Collections.Generic;

namespace Brarovo.Front.Api.UI
{
    /// <summary>Shows the front's popups to the cashier.</summary>
    public partial interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string message, string title);
        bool ShowYesNoPopup(string title, string message);
        /// <summary>Returns the chosen index, or -1 when cancelled.</summary>
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
        void ChangeProgressBarMessage(string message);
    }
}

namespace Brarovo.Front.Api.OperationContexts
{
    public partial interface INavigatingToPaymentScreenOperationContext
    {
        /// <summary>Set by a handler to keep the front from opening the payment screen.</summary>
        bool Cancel { get; set; }
    }
}
