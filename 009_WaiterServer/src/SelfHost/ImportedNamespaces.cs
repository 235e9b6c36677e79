// Namespaces that SelfHost files import but whose classes are in no file; declared empty so that the
// imports resolve (Web API's own route constraints serve the routes; the landing page uses nothing of
// Arbus.Network's extensions).
namespace WaiterServer.SelfHost.Infrastructure.RouteConstraintResolvers { }
namespace Arbus.Network.Extensions { }
