/*
 * Base for front plugin buttons: subclasses supply a caption and a click handler, and a tuple
 * overload unpacks its pair and forwards to that handler.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.UI;

namespace WaiterServer.Infrastructure.PluginButtons;

public abstract class PluginButton
{
    public abstract string Caption { get; }

    public abstract void OnClick(IViewManager arg1, IReceiptPrinter arg2);

    public void OnClick((IViewManager viewManager, IReceiptPrinter receiptPrinter) callback)
    {
        OnClick(callback.viewManager, callback.receiptPrinter);
    }
}
