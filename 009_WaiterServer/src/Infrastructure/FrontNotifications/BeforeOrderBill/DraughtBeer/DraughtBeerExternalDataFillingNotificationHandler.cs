/*
 * Before a bill is printed through the API rather than the UI, builds a draught-beer record for
 * the order and stores it as order external data. Handle runs three guards as nested callbacks,
 * each calling the next only when its condition holds: no UI view manager, draught beer turned on
 * in the alcohol marking plugin config, and no items yet stored under the key. The nested
 * ExternalOperationsHandler fetches the config, the keg taps and the menu item infos by calling
 * the plugin's registered external operations. A custom binder maps the plugin's serialized type
 * names onto the private types below. Each non-deleted draught-beer order item gets a tap's
 * commodity mark and a poured volume, and the list is saved against the order loaded from the
 * repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application.Extensions;
using WaiterServer.Infrastructure.Application.MediatR.Notifications;
using WaiterServer.Infrastructure.Orders;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.FrontNotifications.BeforeOrderBill.DraughtBeer;

public class DraughtBeerExternalDataFillingNotificationHandler : INotificationHandler<BeforeOrderBillNotificationModel>
{
    private readonly IOrderRepository repository;
    private readonly ILogger<DraughtBeerExternalDataFillingNotificationHandler> _logger;
    /// <summary>
    /// Key under which the draught-beer list is read and written in order external data; it equals
    /// the plugin service name used for the external calls.
    /// </summary>
    private const string _externalDataKey = "AlcoholMarkingPlugin";

    public DraughtBeerExternalDataFillingNotificationHandler(IOrderRepository repository)
    {
        this.repository = repository;
        _logger = LogHost.GetLogger<DraughtBeerExternalDataFillingNotificationHandler>();
    }

    /// <summary>
    /// All work runs synchronously before the completed task is returned, so an exception thrown
    /// while building items leaves Handle before anything is saved.
    /// </summary>
    public Task Handle(BeforeOrderBillNotificationModel notification, CancellationToken cancellationToken)
    {
        EnsureBillPrintingFromApi(notification, () =>
        {
            EnsureDraughtBeerEnabled(notification, () =>
            {
                EnsureExternalDataIsNotFilled(notification, () =>
                {
                    var externalData = CreateBeerExternalData(notification);
                    SaveExternalData(externalData, notification);
                });
            });
        });
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// A non-null ViewManager stops the chain here, so none of the later plugin calls are made when
    /// the UI prints.
    /// </summary>
    private static void EnsureBillPrintingFromApi(BeforeOrderBillNotificationModel notification, Action onPrintFromApi)
    {
        // Если ViewManager не равен null, это значит, что чек печатает UI
        if (notification.ViewManager != null) 
            return;

        onPrintFromApi();
    }

    private static void EnsureDraughtBeerEnabled(BeforeOrderBillNotificationModel notification, Action onEnabled)
    {
        // When GetConfig is not registered or returns null, IsUseDraughtBeer is false and the
        // chain stops.
        var externalOperationsHandler = new ExternalOperationsHandler(notification.OperationService);
        var config = externalOperationsHandler.GetAlcoholMarkingPluginConfig();
        
        if (config.IsUseDraughtBeer)
        {
            onEnabled();
        }
    }

    private void EnsureExternalDataIsNotFilled(BeforeOrderBillNotificationModel notification, Action onNotFilled)
    {
        // A missing record reads as an empty list, so an order with nothing stored passes this
        // guard.
        var externalData = GetExternalData(notification.Order, notification.OperationService);
        
        // Any stored item stops the chain, so a later bill for the same order keeps the earlier
        // list instead of rebuilding it.
        if (externalData.Items.Any())
            return;
        
        onNotFilled();
    }

    /// <summary>
    /// Taps and menu infos are fetched once and shared by all order items. If the operations are
    /// not registered, empty menu infos filter out every item, and the resulting empty list is
    /// still saved.
    /// </summary>
    private static DraughtBeerExternalData CreateBeerExternalData(BeforeOrderBillNotificationModel notification)
    {
        var externalOperationsHandler = new ExternalOperationsHandler(notification.OperationService);
        var kegTaps = externalOperationsHandler.GetAllKegTaps();
        var menuItems = externalOperationsHandler.GetAllMenuItemProductInfos();
    
        return new DraughtBeerExternalData(
            Items: notification.Order.Items
                .OfType<IOrderProductItem>()
                .Where((x) => !x.Deleted)
                .Where(x =>
                {
                    // An item qualifies only if some menu info has its product id, is typed
                    // DraughtBeer and has IsUse set.
                    return menuItems.Any(i => 
                        i.MenuItemId == x.Product.Id && 
                        i is { AlcoholProductType: AlcoholProductType.DraughtBeer, IsUse: true });
                })
                .Select(x => ToDraughtBeerItem(x, menuItems, kegTaps))
                .ToList()
        );
    }

    private static DraughtBeerItem ToDraughtBeerItem(
        IOrderProductItem orderItem, 
        List<MenuItemProductInfoEntityItem> menuItems,
        List<TapKegEntityItem> taps)
    {
        // The filter in CreateBeerExternalData guarantees a menu info with this id exists, so
        // First does not throw here.
        var menuItem = menuItems.First(x => x.MenuItemId == orderItem.Product.Id);
        // Taps are matched on the menu info's RawProductId, and a tap with a null ProductId never
        // matches.
        var tapKegEntityItems = taps.Where(x => x.ProductId == menuItem.RawProductId).ToList();
        
        // Exactly one tap must match. Zero or several stop the whole build with
        // OperationCanceledException, whose message is for the terminal user.
        if (tapKegEntityItems.Count == 0)
        {
            throw new OperationCanceledException(
                $"Не найден кран для {orderItem.Product.Name}. Настройте кран на терминале");
        }
    
        if (tapKegEntityItems.Count > 1)
        {
            throw new OperationCanceledException(
                $"Найдено более одного крана для {orderItem.Product.Name}. Выберите кран на терминале");
        }
        
        // Portions times portion volume, rounded to three decimals with midpoints away from zero:
        // Amount 3 and Volume 0.3335 give 1.0005, which is stored as 1.001.
        var volume = Math.Round(orderItem.Amount * menuItem.Volume, decimals: 3, MidpointRounding.AwayFromZero);
        
        return new DraughtBeerItem(
            OrderItemId: orderItem.Id,
            ProductId: orderItem.Product.Id,
            CommodityMark: tapKegEntityItems.Single().CommodityMark,
            Amount: orderItem.Amount,
            PortionVolume: menuItem.Volume,
            SizeId: orderItem.Size?.Id,
            Volume: volume
        );
    }

    /// <summary>
    /// Reads the stored record typed as DraughtBeerExternalData and turns a null result into an
    /// empty list, so callers can test Items without a null check.
    /// </summary>
    private DraughtBeerExternalData GetExternalData(Brarovo.Front.Api.Data.Orders.IOrder order,
        Brarovo.Front.Api.IOperationService operationService)
    {
        return operationService.GetOrderExternalData<DraughtBeerExternalData>(order, _externalDataKey)
               ?? new DraughtBeerExternalData(new List<DraughtBeerItem>());
    }

    private void SaveExternalData(DraughtBeerExternalData externalData, 
        BeforeOrderBillNotificationModel notification)
    {
        // The order is reloaded by id and that instance is saved; if the repository has no such
        // order, a warning is logged and the computed data is dropped.
        var order = repository.TryGet(notification.Order.Id);
        
        if (order == null)
        {
            _logger.LogWarning("Order not found. Can not save external data");
            return;
        }
        
        notification.OperationService.SaveOrderExternalData(order, _externalDataKey, externalData);
    }

    private record DraughtBeerExternalData(
        List<DraughtBeerItem> Items);

    /// <summary>
    /// ResultSum and LiterPrice stay zero because ToDraughtBeerItem never sets them.
    /// </summary>
    private record DraughtBeerItem(Guid OrderItemId, Guid ProductId, string CommodityMark, 
        decimal Amount, decimal PortionVolume, Guid? SizeId, decimal Volume, decimal ResultSum = 0, decimal LiterPrice = 0);

    /// <summary>
    /// Each public method checks registration first and substitutes an empty list or a disabled
    /// config when the operation is missing or returns null.
    /// </summary>
    private class ExternalOperationsHandler
    {
        private const int _moduleId = 21059501;
        private const string _serviceName = "AlcoholMarkingPlugin";
        private readonly Brarovo.Front.Api.IOperationService _operationService;

        public ExternalOperationsHandler(Brarovo.Front.Api.IOperationService operationService)
        {
            _operationService = operationService;
        }
        
        public List<TapKegEntityItem> GetAllKegTaps()
        {
            // The request payload is an empty byte array, and the binder resolves the plugin's
            // type names in the reply.
            if (IsOperationRegistered(operationName: "GetAllKegTaps"))
                return _operationService.CallExternalOperation<byte[],List<TapKegEntityItem>>(
                    pluginId: _moduleId,
                    pluginName: _serviceName, operationName: "GetAllKegTaps", Array.Empty<byte>(),
                    terminal: null, serializationBinder: new AlcoholMarkingPluginTypesBinder()) ?? [];

            return [];
        }
        
        public List<MenuItemProductInfoEntityItem> GetAllMenuItemProductInfos()
        {
            if (IsOperationRegistered(operationName: "GetAllMenuItemProductInfos"))
                return _operationService.CallExternalOperation<byte[],List<MenuItemProductInfoEntityItem>>(
                    pluginId: _moduleId,
                    pluginName: _serviceName, operationName: "GetAllMenuItemProductInfos", Array.Empty<byte>(),
                    terminal: null, serializationBinder: new AlcoholMarkingPluginTypesBinder()) ?? [];

            return [];
        }

        public AlcoholMarkingPluginConfig GetAlcoholMarkingPluginConfig()
        {
            if (IsOperationRegistered(operationName: "GetConfig"))
                return _operationService.CallExternalOperation<byte[], AlcoholMarkingPluginConfig>(
                    pluginId: _moduleId,
                    pluginName: _serviceName, operationName: "GetConfig", Array.Empty<byte>(),
                    terminal: null, serializationBinder: new AlcoholMarkingPluginTypesBinder()) 
                       ?? new AlcoholMarkingPluginConfig(IsUseDraughtBeer: false);
            
            return new AlcoholMarkingPluginConfig(IsUseDraughtBeer: false);
        }

        /// <summary>
        /// In each registered operation tuple, the second item is the service name and the third is
        /// the operation name. Exactly one match is required, so zero or duplicate registrations
        /// both count as not registered.
        /// </summary>
        private bool IsOperationRegistered(string operationName)
        {
            var operations = _operationService.GetExternalOperations();
            return operations.Count(x => x.Item3 == operationName && x.Item2 == _serviceName) == 1;
        }
    }

    /// <summary>
    /// Volume is used as the volume of one portion, and RawProductId links the menu item to keg
    /// taps.
    /// </summary>
    [Serializable]
    private class MenuItemProductInfoEntityItem
    {
        public Guid MenuItemId { get; set; }
        public Guid RawProductId { get; set; }
        public decimal Volume { get; set; }
        public bool IsUse { get; set; }
        public AlcoholProductType AlcoholProductType { get; set; }
    }
    
    [Serializable]
    private class TapKegEntityItem
    {
        public Guid? ProductId { get; set; }
        public string CommodityMark { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// DraughtBeer is the only member, and the menu info filter selects on it.
    /// </summary>
    [Serializable]
    private enum AlcoholProductType
    {
        DraughtBeer,
    }
    
    [Serializable]
    private record AlcoholMarkingPluginConfig(
        bool IsUseDraughtBeer);
    
    /// <summary>
    /// Maps serialized type names by substring match, so the order of the checks decides which type
    /// wins.
    /// </summary>
    private class AlcoholMarkingPluginTypesBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // List names are checked first because a generic list's type name also contains its
            // element type's name; without this branch, a list of taps would bind to a single
            // TapKegEntityItem.
            if (typeName.Contains("List"))
            {
                if (typeName.Contains("TapKegEntityItem"))
                    return typeof(List<TapKegEntityItem>);
            
                if (typeName.Contains("MenuItemProductInfoEntityItem"))
                    return typeof(List<MenuItemProductInfoEntityItem>);
            }
        
            if (typeName.Contains("TapKegEntityItem"))
                return typeof(TapKegEntityItem);
        
            if (typeName.Contains("MenuItemProductInfoEntityItem"))
                return typeof(MenuItemProductInfoEntityItem);
        
            if (typeName.Contains("AlcoholProductType"))
                return typeof(AlcoholProductType);
            
            // "Config" is the broadest substring, so it is checked after the specific names.
            if (typeName.Contains("Config"))
                return typeof(AlcoholMarkingPluginConfig);
        
            // Names matching none of the substrings fall through to ordinary resolution by type
            // and assembly name.
            return Type.GetType($"{typeName}, {assemblyName}");
        }
    }
}
