/*
 * Front button that refreshes the menu in the background and reports the outcome as a front
 * notification or a warning.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Waiter.Shared.Resources;
using WaiterServer.Application.MenuService;

namespace WaiterServer.Infrastructure.PluginButtons;

public class UpdateMenuButton : PluginButton
{
    private readonly IMenuProvider _menuProvider;

    public UpdateMenuButton(IMenuProvider menuProvider)
    {
        _menuProvider = menuProvider;
    }

    public override string Caption => Translate.update_menu_title;

    public override void OnClick(Brarovo.Front.Api.UI.IViewManager arg1, IReceiptPrinter arg2)
    {
        // OnClick returns at once; TryUpdateMenu runs on the thread pool, and OnFinished runs
        // after it ends, whatever the outcome.
        Task.Run(_menuProvider.TryUpdateMenu)
            .ContinueWith(OnFinished);
    }

    private void OnFinished(Task<bool> task)
    {
        // Only a finished, uncanceled, unfaulted run that returned true counts as success; a
        // fault, a cancel or false gives the warning instead.
        if (task.IsCompleted && !task.IsCanceled && !task.IsFaulted && task.Result)
            PluginContext.Operations.AddNotificationMessage(
                string.Format(Translate.MenuUpdated, _menuProvider.Menu.Date.ToLocalTime()), "WaiterServer");
        else
            PluginContext.Operations.AddWarningMessage(Translate.failed_to_update_menu, "WaiterServer");
    }
}
