/*
 * Gives the discounts controller a single query returning the list of discounts. The result is
 * read-only, so callers cannot add to or remove from the returned list through this contract.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Waiter.Shared.Domain;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Domain.Users;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.ClientLoyalty.Actions;
using WaiterServer.Application.Discounts;
using WaiterServer.Application.Exceptions;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Orders;
using WaiterServer.Application.PaymentActions;
using WaiterServer.Application.WebNotifications;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.Errors;
using WaiterServer.Infrastructure.FrontOperations;
using WaiterServer.Infrastructure.Notifications;
using WaiterServer.Infrastructure.Orders;
using WaiterServer.Infrastructure.Users;
using WaiterServer.SelfHost.WebApi.Extensions;
using WaiterServer.SelfHost.WebApi.Middlewares.Security;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Discounts
{
    public interface IDiscountsControllerService
    {
        /// <summary>
        /// Takes no order, user or section argument, so nothing in this signature lets the result
        /// vary by caller or by order.
        /// </summary>
        IReadOnlyList<Discount> GetDiscounts();
    };
}
