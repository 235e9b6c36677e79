// 009's files import these namespaces of the shared library without using a type of them (the
// types there serve the mobile app only). A using of a namespace that holds no type does not
// compile, so each namespace is declared here with no public content.
namespace Waiter.Shared.Agents.ExternalLoyaltyAgent { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Contract.DTO.Order { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Domain.OutcomeTypeAgregate { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Domain.PaymentTypeAggregate { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Domain.Promos { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Domain.TablePlanAggregate { internal static class NamespaceMarker { } }
namespace Waiter.Shared.External { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Network.ActiveUpdates.OrderAddedEvents { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Network.DTO.CheckoutAnalyzer { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Network.DTO.Mapping { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Network.DTO.OrderPrepayment { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Network.DTO.Preview { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Network.RequestCommands.Contract.v000000006 { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Network.RequestCommands.Contract.v000000008 { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Network.RequestCommands.Session { internal static class NamespaceMarker { } }
namespace Waiter.Shared.Utils { internal static class NamespaceMarker { } }
