/*
 * Bundles an order with its restaurant, terminal and terminal group for posting. The first three
 * fields are marked obsolete, so any code that uses them gets a build warning.
 */
using System;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;

namespace WaiterCloudClient.Models
{
    public record OrderDto
    (
        [property: Obsolete("Will be deleted")]
        Guid DepartmentId,
        [property: Obsolete("Will be deleted")]
        String CompanyName,
        [property: Obsolete("Will be deleted")]
        String RestaurantName,
        IOrder Order,
        IRestaurant Restaurant,
        ITerminal Terminal,
        ITerminalsGroup TerminalsGroup
    );
}
