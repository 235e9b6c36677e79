using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Waiter.Shared.Domain.ComboAggregate;

namespace WaiterServer.Application.ComboAggregate
{
    /// <summary>
    /// The combos the front offers for an order: one category per group of each active combo, with
    /// the products the guest may pick in it.
    /// </summary>
    [Transient(typeof(IComboSource))]
    public class ComboSource : IComboSource
    {
        private readonly IOperationService _operations;

        public ComboSource(IOperationService operations)
        {
            _operations = operations;
        }

        public Task<IReadOnlyList<ComboCategory>> GetComboForOrder(Guid orderId)
        {
            IReadOnlyList<ComboCategory> categories = _operations.GetComboSpecifications()
                .Where(x => x.IsActive)
                .SelectMany(x => x.Groups.Select(g => new ComboCategory(g.Id, $"{x.Name}: {g.Name}", g.ProductIds)))
                .ToList();
            return Task.FromResult(categories);
        }
    }
}
