namespace WaiterServer.Infrastructure.Servers.ExternalLoyalty.Requests;

/// <param name="Value">Qr or rfid tag</param>
/// <param name="WaiterPin">To identify waiter in request-log</param>
public record CheckinRequest(string Value, string WaiterPin);
