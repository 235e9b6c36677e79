namespace WaiterServer.Infrastructure.Servers.ExternalLoyalty.Requests;

/// <param name="WaiterPin">To identify waiter in request-log</param>
public record UncheckinRequest(string WaiterPin);
