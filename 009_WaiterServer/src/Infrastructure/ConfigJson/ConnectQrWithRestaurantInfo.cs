using System;
using System.Collections.Generic;

using Waiter.Shared.Domain;

namespace WaiterServer.Infrastructure.ConfigJson {
    /// <summary>
    /// ConnectQr, но с названием ресторана
    /// Используется для вывода QR на начальном окне WPF-плагина
    /// </summary>
    public record ConnectQrWithRestaurantInfo(
        List<Uri> Uris,
        Guid TerminalId,
        Guid DepartmentId,
        string RestaurantName)
        : ConnectQr(Uris);
}
