using MediatR;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.UI;

namespace WaiterServer.Infrastructure.FrontNotifications.BeforeOrderBill;

/// <param name="Order">Заказ</param>
/// <param name="ViewManager">Возможность открыть диалоговое окно</param>
/// <param name="OperationService">Операции с заказом</param>
public record BeforeOrderBillNotificationModel(IOrder Order,
    IOperationService OperationService,
    IViewManager ViewManager)
    : INotification;
