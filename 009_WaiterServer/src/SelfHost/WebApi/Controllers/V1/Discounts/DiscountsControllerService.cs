/*
 * Builds the discount list for the discounts endpoint from the operation service's discount types,
 * registered through the Transient attribute as the IDiscountsControllerService implementation.
 */
using Autofac;
using Brarovo.Front.Api;
using Waiter.Shared.Domain;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Discounts;

[Transient(typeof(IDiscountsControllerService))]
public class DiscountsControllerService : IDiscountsControllerService
{
    private readonly IOperationService _operations;

    public DiscountsControllerService(IOperationService operations)
    {
        _operations = operations;
    }

    public IReadOnlyList<Discount> GetDiscounts()
    {
        // Types flagged Deleted are dropped and the rest are mapped field by field to shared
        // Discount records; ToList then runs the lazy query once, so the caller gets a fixed list.
        IEnumerable<Discount> list = _operations.GetDiscountTypes().Where(x => !x.Deleted)
            .Select(x => new Discount(
                x.Id,
                x.Name,
                x.IsActive,
                x.CanApplyManually,
                x.DiscountByFlexibleSum));
        return list.ToList();
    }
}
