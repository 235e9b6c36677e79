/*
 * Turns the QR tab settings into a QR code that tells a client how to connect to this server.
 * GetQrCodeData gets the host restaurant and terminal and builds connection info from the
 * configured address or, if that is blank, from the supported terminal IPs. It then logs that
 * info, serializes it to JSON and encodes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Arbus.Network;
using Microsoft.Extensions.Logging;
using QRCoder;
using Brarovo.Front.Api;
using Waiter.Shared.Domain;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Shared;

namespace WaiterServer.Infrastructure.ConfigJson;

/// <summary>
/// Общие настройки на вкладке "QR".
/// </summary>
public record QrConfiguration
{
    public QrConfiguration()
    {
        Address = string.Empty;
        // An empty address means the terminal's IPs are used. Port 8105 applies either way unless
        // it is configured.
        Port = 8105;
    }

    #region Props

    /// <summary>
    /// Адрес QR.
    /// </summary>
    [NameInLog("Address")]
    public string Address { get; set; }

    /// <summary>
    /// Порт QR.
    /// </summary>
    [NameInLog("Port")]
    public int Port { get; set; }

    #endregion

    public static QRCodeData GetQrCodeData(WaiterServerConfig configuration, IOperationService operationService)
    {
        var restaurant = operationService.GetHostRestaurant();
        var terminal = operationService.GetHostTerminal();
        // This ?? fallback works because GetConnectQrFromConfig returns null for a blank address.
        // For example, two supported IPs give two URIs with the same Port.
        var connectQrInfo = GetConnectQrFromConfig(configuration, restaurant, terminal) ?? GetConnectQrFromSupportedIps(configuration, restaurant, terminal);

        LogHost.GetLogger<QrConfiguration>().LogInformation(connectQrInfo.ToString());

        var contents = JsonSerializer.Serialize(connectQrInfo, GlobalJsonSerializerOptions.Options);

        // ECC level Q keeps the code readable with about a quarter of it damaged.
        return QRCodeGenerator.GenerateQrCode(contents, QRCodeGenerator.ECCLevel.Q);
    }

    private static ConnectQrWithRestaurantInfo GetConnectQrFromConfig(WaiterServerConfig config, Brarovo.Front.Api.Data.Organization.IRestaurant restaurant, Brarovo.Front.Api.Data.Organization.ITerminal terminal)
    {
        // A configured address wins and yields a single URI.
        if (!string.IsNullOrWhiteSpace(config.Qr.Address))
        {
            return new ConnectQrWithRestaurantInfo(
                new List<Uri> { ConnectQr.CreateUri(config.Qr.Address, config.Qr.Port) },
                terminal.Id,
                restaurant.DepartmentId, restaurant.Name);
        }

        return null;
    }

    private static ConnectQrWithRestaurantInfo GetConnectQrFromSupportedIps(WaiterServerConfig config, Brarovo.Front.Api.Data.Organization.IRestaurant restaurant, Brarovo.Front.Api.Data.Organization.ITerminal terminal)
    {
        var suppotedIps = TerminalIPAddress.GetSupportedIPsForQr();

        // Throws instead of returning empty info, so GetQrCodeData fails when no address is set
        // and no IP qualifies.
        if (!suppotedIps.Any())
        {
            throw new Exception("No supported IPs for QR.");
        }

        return new ConnectQrWithRestaurantInfo(
            suppotedIps.Select(x => ConnectQr.CreateUri(x, config.Qr.Port)).ToList(),
            terminal.Id,
            restaurant.DepartmentId,
            restaurant.Name);
    }
}
