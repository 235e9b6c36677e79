/*
 * Shows the plugin info window from a front button, one window at a time. A click starts a new STA
 * thread, since WPF windows need one. That thread builds a PluginInfoView from the license count
 * in use, the settings and the operation service, wraps it in a borderless topmost window and
 * blocks in ShowDialog. The window lives in a static property shared by all instances, so a second
 * click while it is open does nothing. The view gets CloseWindow as its close callback, which
 * closes the window on its own dispatcher and shuts that dispatcher down.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media.Effects;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.UI;
using Waiter.Shared.Resources;
using WaiterServer.Application.Licensing.UserLicensing;
using WaiterServer.FrontUI;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.PluginButtons;

public partial class QrButton : PluginButton
{
    private readonly IUserLicenseService _licensingService;
    private readonly WaiterServerConfig _settingsDto;

    public QrButton(
        IUserLicenseService licensingService,
        WaiterServerConfig settingsDto,
        IOperationService operationService)
    {
        _licensingService = licensingService;
        _settingsDto = settingsDto;
        _operationService = operationService;
    }

    private static ILogger<QrButton> Logger => LogHost.GetLogger<QrButton>();

    private static Window? Window { get; set; }

    public override string Caption => Translate.settings_title;

    public override void OnClick(IViewManager arg1, IReceiptPrinter arg2)
    {
        try
        {
            Logger.LogInformation("QR button clicked");
            // Because the window is static, any QrButton instance sees an open window and returns
            // without starting another thread.
            if (Window != null)
                return;
            var thread = new Thread(EntryPoint);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Logger.LogInformation("QR window thread started");
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to show QR window");
        }
    }

    private void EntryPoint()
    {
        try
        {
            var pluginInfoView = new PluginInfoView(CloseWindow, _licensingService.LicensesInUseCount, _settingsDto, _operationService);
            Window = new Window
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                Content = pluginInfoView,
                Title = "WaiterServer",
                WindowStyle = WindowStyle.None,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 50,
                    Direction = -90,
                    ShadowDepth = 2,
                    Color = System.Windows.Media.Colors.Black,
                    RenderingBias = RenderingBias.Quality
                },
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true
            };

            Window.ShowDialog();
            // ShowDialog returns only once the window has closed, so clearing the property here
            // lets the next click open a new window.
            Window = null;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to show dialog");
        }
    }

    private static void CloseWindow()
    {
        if (Window is null)
            throw new InvalidOperationException("Window is not open.");
        CloseWindow(Window);
        Window = null;
    }

    private static void CloseWindow(Window window)
    {
        window.Dispatcher.Invoke(() =>
        {
            window.Close();
            // Shutting down the dispatcher after the close lets the window's STA thread leave its
            // message loop.
            window.Dispatcher.InvokeShutdown();
        });
    }
}
