/*
 * After each order change, records GTINs for the order's product items in the alcohol marking
 * external data stored on the order. The cached order is looked up by id and its current plugin
 * data is read under a fixed key. A copy is then extended with one entry per qualifying item, and
 * the copy is saved back only if its set of entries differs from what was read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application.Extensions;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Infrastructure.FrontNotifications.OrderChanged.GtinMarking;

public class GtinFillingOrderChangedHandler(IOperationService operationService, IOrderRepository repository) : INotificationHandler<OrderChangedNotificationModel>
{
    private readonly ILogger<GtinFillingOrderChangedHandler> _logger = LogHost.GetLogger<GtinFillingOrderChangedHandler>();
    
    public Task Handle(OrderChangedNotificationModel notification, CancellationToken cancellationToken)
    {
        // Any failure is logged and not rethrown, so the returned task always completes
        // successfully.
        try
        {
            Handle(notification.NewOrder.Id);
            return Task.CompletedTask;
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Failed to handle OrderChanged for gtin filling");
            return Task.CompletedTask;
        }
    }

    private void Handle(Guid orderId)
    {
        // Orders not present in the local repository are skipped.
        var saveOrder = repository.TryGet(orderId);
        if (saveOrder == null)
        {
            return;
        }

        var dataSource = new ExternalDataSource(operationService, saveOrder);
        var oldData = dataSource.GetAlcoholMarkingPluginData();
        var newData = FillAlcoholMarkingPluginDataByGtins(oldData, saveOrder.FrontOrder);
        // Uses the record's custom Equals, which compares the item sets, so a save happens only
        // when at least one new product and GTIN pair was added.
        if (oldData == newData)
        {
            return;
        }

        dataSource.SaveAlcoholMarkingPluginData(newData);
    }

    private static AlcoholMarkingPluginData FillAlcoholMarkingPluginDataByGtins(AlcoholMarkingPluginData data, IOrder order)
    {
        // The empty with expression runs the protected copy constructor, which clones the item
        // set, so the adds below never touch oldData and the comparison in Handle stays
        // meaningful.
        var newData = data with { };
        GetGtinRequiredItems(order).ToList().ForEach(orderItem =>
        {
            // Only the first barcode of the product is used.
            var gtin = orderItem.Product.BarcodeContainers.First().Barcode;

            // Items are a HashSet of records, so an entry equal in ProductId and GTIN to an
            // existing one is not added twice.
            newData.Items.Add(new AlcoholMarkingPluginDataItem(orderItem.Product.Id)
            {
                Gtin = gtin
            });
        });

        return newData;
    }

    private static IEnumerable<IOrderProductItem> GetGtinRequiredItems(IOrder order)
    {
        return order
            .Items
            .OfType<IOrderProductItem>()
            .Where(x => !x.Deleted)
            .Where(IsRequiredGtin);
    }

    private static bool IsRequiredGtin(IOrderProductItem orderItem)
    {
        var outerEconomicActivity = orderItem.Product.OuterEconomicActivityNomenclatureCode;
        // Requires a nomenclature code that exists and is not marked, plus at least one barcode; a
        // null code excludes the item.
        return outerEconomicActivity is { IsMarked: false }
               && orderItem.Product.BarcodeContainers.Any();
    }

    private class ExternalDataSource(IOperationService operationService, PluginOrder order)
    {
        private const string _commonMarkAlcoholExternalDataKey = "CommonMarkAlcoholMarkingPlugin";

        /// <summary>
        /// A missing entry yields empty data, so the first run starts from an empty set.
        /// </summary>
        public AlcoholMarkingPluginData GetAlcoholMarkingPluginData() => 
            operationService.GetOrderExternalData<AlcoholMarkingPluginData>(order.FrontOrder, _commonMarkAlcoholExternalDataKey) 
            ?? new AlcoholMarkingPluginData(new HashSet<AlcoholMarkingPluginDataItem>());

        public void SaveAlcoholMarkingPluginData(AlcoholMarkingPluginData data) => 
            operationService.SaveOrderExternalData(order, _commonMarkAlcoholExternalDataKey, data);
    }
    
    private record AlcoholMarkingPluginData(HashSet<AlcoholMarkingPluginDataItem> Items)
    {
        protected AlcoholMarkingPluginData(AlcoholMarkingPluginData anotherData)
        {
            Items = new HashSet<AlcoholMarkingPluginDataItem>(
                anotherData.Items.Select(x => x with { }));
        }

        public virtual bool Equals(AlcoholMarkingPluginData? other)
        {
            return Items.SetEquals(other?.Items ?? new HashSet<AlcoholMarkingPluginDataItem>());
        }

        public override int GetHashCode() => Items.GetHashCode();
    }

    private record AlcoholMarkingPluginDataItem
    {
        private string _gtin;

        public AlcoholMarkingPluginDataItem(Guid ProductId)
        {
            this.ProductId = ProductId;
            _gtin = string.Empty;
        }

        public Guid ProductId { get; init; }

        public string Gtin
        {
            get => _gtin;
            // Normalises the value to start with a zero: "123" becomes "0123", while "0123" is
            // kept as is.
            init => _gtin = value.StartsWith("0") ? value : ("0" + value);
        }

        public void Deconstruct(out Guid ProductId)
        {
            ProductId = this.ProductId;
        }
    }
}
