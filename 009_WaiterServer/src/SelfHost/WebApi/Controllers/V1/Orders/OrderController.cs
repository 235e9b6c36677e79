using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Http;
using System.Web.Http.ModelBinding.Binders;
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Domain.Food;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Domain.Users;
using Waiter.Shared.Enums;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Orders;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.Orders;
using WaiterServer.SelfHost.WebApi.Attributes;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Orders
{
	/// <summary>
	/// Every route carries the order id in the path with a guid constraint. A malformed id never
	/// matches and never reaches TryGetOrder.
	/// </summary>
	[RoutePrefix("api/v1/orders/{orderId:guid}")]
	public class OrderController : RestApiController
	{
		private readonly IOrderEditorFactory _orderEditorFactory;
		private readonly IOrderRepository _orderRepository;

		public OrderController(IOrderEditorFactory orderEditorFactory, IOrderRepository orderRepository)
		{
			_orderEditorFactory = orderEditorFactory;
			_orderRepository = orderRepository;
		}

		/// <summary>
		/// Добавляет скидку на заказ по Id скидки
		/// </summary>
		/// <response code="200">Список активных скидок на заказ после добавления новой</response>
		/// <response code="404">Заказ не найден</response>
		[Route("discounts")]
		[HttpPost]
		public IHttpActionResult AddDiscount([Required] Guid orderId, [Required] Guid discountId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// A fresh editor is created per call for this order and the caller's credentials, so
			// each edit runs as the requesting user.
			var activeDiscounts = _orderEditorFactory.Create(pluginOrder, User.Credentials)
				.AddDiscount(discountId);

			return Ok(activeDiscounts);
		}

		/// <summary>
		/// Добавляет скидку на заказ по Id скидки с суммой
		/// </summary>
		/// <response code="200">Список активных скидок на заказ после добавления новой</response>
		/// <response code="404">Заказ не найден</response>
		[Route("discounts")]
		[HttpPost]
		public IHttpActionResult AddDiscount([Required] Guid orderId, [Required] Guid discountId, [Required] decimal sum)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// The same route and verb as the other AddDiscount overload; this one also carries a
			// sum for the discount. Both return the order's active discounts after the change.
			var activeDiscounts = _orderEditorFactory.Create(pluginOrder, User.Credentials)
				.AddDiscount(discountId, sum);

			return Ok(activeDiscounts);
		}

		/// <response code="200">Информация о заказе</response>
		/// <response code="404">Заказ не найден</response>
		[Route("")]
		[HttpGet]
		public IHttpActionResult Get([Required] Guid orderId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// Returns the Order view of the plugin order, not the FrontOrder that other actions
			// use for guest and item lookups.
			return Ok(pluginOrder.Order);
		}

		/// <summary>
		/// Метод для получения информаци о необходимости разделения заказа на отдельные части перед оплатой
		/// </summary>
		/// <response code="404">Если заказ не найден</response>
		[Route("split")]
		[HttpGet]
		public IHttpActionResult GetOrderBeforePaymentSplitRequirement([Required] Guid orderId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			var orderEditor = _orderEditorFactory.Create(pluginOrder, User.Credentials);

			// The editor decides whether the order must be split before payment; this action only
			// wraps that answer in a response DTO.
			var responseDto = new OrderSplitStateResponseDto(orderEditor.GetOrderBeforePaymentSplitRequirement());

			return Ok(responseDto);
		}

		/// <summary>
		/// Разделить заказ согласно уже подтянутых кассовых операций
		/// </summary>
		/// <response code="200">Метод отработал без ошибок</response>
		/// <response code="404">Заказ не найден</response>
		[Route("split")]
		[HttpPost]
		public IHttpActionResult SplitOrder([Required] Guid orderId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			var orderEditor = _orderEditorFactory.Create(pluginOrder, User.Credentials);

			// The split follows the cash register operations already loaded for the order. The
			// resulting parts are copied into an array for the response.
			var responseDto = new OrderSplitResponseDto(orderEditor.SplitOrderBetweenCashRegisters().ToArray());

			return Ok(responseDto);
		}

		/// <summary>
		/// Метод для изменения столика
		/// </summary>
		/// <response code="204">Столик успешно изменен</response>
		/// <response code="404">Заказ не найден</response>
		[Route("table")]
		[HttpPut]
		public IHttpActionResult ChangeTable([Required] Guid orderId, [Required] ChangeOrderTableRequestDto dto)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// Only the table id from the body is used.
			_orderEditorFactory.Create(pluginOrder, User.Credentials).ChangeTable(dto.Id);
			return NoContent();
		}

		/// <summary>
		/// Печатает ГП по данному заказу.
		/// </summary>
		/// <response code="204">ГП успешно напечатан</response>
		/// <response code="404">Заказ не найден</response>
		[Route("guestBill")]
		[HttpPatch]
		[FrontUserAuthorize(RequiredPermissions = UserPermission.F_CPB)]
		public IHttpActionResult PrintGuestBill([Required] Guid orderId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			var orderEditor = _orderEditorFactory.Create(pluginOrder, User.Credentials);

			// The fiscal cheque is printed before the guest bill, and only for users who also hold
			// F_FISC_BP; the route itself requires only F_CPB. If printing the cheque throws, the
			// guest bill is not printed either.
			if (User.Permissions.HasFlag(UserPermission.F_FISC_BP))
				orderEditor.PrintFiscalCheque();

			orderEditor.PrintGuestBill();
			return NoContent();
		}

		/// <summary>
		/// Удаляет ГП для данного заказа.
		/// </summary>
		/// <response code="204">ГП успешно удален</response>
		/// <response code="404">Заказ не найден</response>
		[Route("guestBill")]
		[HttpDelete]
		public IHttpActionResult CancelGuestBill([Required] Guid orderId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(pluginOrder, User.Credentials).CancelGuestBill();
			return NoContent();
		}

		/// <summary>
		/// Перемещает позиции заказов.
		/// </summary>
		/// <response code="204">Позиции успешно перемещены</response>
		/// <response code="404">Заказ не найден</response>
		[Route("items")]
		[HttpPatch]
		public IHttpActionResult MoveOrderItems([Required] Guid orderId, [Required] MoveOrderItemsRequestDto dto)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// The moved items come from a different order named in the body, while the route's
			// orderId is the destination. A missing destination gives 404, but a missing source
			// gives 400, because it is bad request data rather than a missing route resource.
			var sourceOrder = TryGetOrder(dto.SourceOrder);
			if (sourceOrder == null)
				return BadRequest($"Source pluginOrder {dto.SourceOrder} doesn't exist");

			// The editor is built on the source order, since items leave it; the destination is
			// passed in as the target.
			_orderEditorFactory.Create(sourceOrder, User.Credentials).MoveOrderItems(pluginOrder, dto.Items);

			return NoContent();
		}

		/// <summary>
		/// Удаляет позиции заказов.
		/// </summary>
		/// <response code="204">Позиции заказов удалены успешно</response>
		/// <response code="404">Заказ не найден</response>
		[Route("items")]
		[HttpDelete]
		public IHttpActionResult DeleteOrderItems([Required] Guid orderId, [Required] OrderItemsDeletion orderItemsDeletion)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(pluginOrder, User.Credentials).DeleteOrderItems(orderItemsDeletion);

			return NoContent();
		}

		/// <summary>
		/// Меняет тип заказа.
		/// </summary>
		/// <response code="204">Тип заказа изменен</response>
		/// <response code="404">Заказ не найден</response>
		[Route("")]
		[HttpPatch]
		public IHttpActionResult ChangeOrderType([Required] Guid orderId, [Required] Guid orderTypeId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(pluginOrder, User.Credentials).ChangeOrderType(orderTypeId);
			return NoContent();
		}

		/// <summary>
		/// Меняет ответственного за заказ официанта.
		/// </summary>
		/// <response code="204">Ответственный за заказ изменен</response>
		/// <response code="404">Заказ не найден</response>
		[Route("")]
		[HttpPatch]
		public IHttpActionResult ChangeWaiter([Required] Guid orderId, [Required] Guid waiterId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(pluginOrder, User.Credentials).ChangeWaiter(waiterId);
			return NoContent();
		}

		/// <summary>
		/// Устанавливает имя заказа.
		/// </summary>
		/// <response code="204">Имя заказа изменено</response>
		/// <response code="404">Заказ не найден</response>
		[Route("")]
		[HttpPatch]
		public IHttpActionResult SetOrderName([Required] Guid orderId, [Required] string orderName)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(pluginOrder, User.Credentials).SetOrderName(orderName);
			return NoContent();
		}

		/// <summary>
		/// Печатает ГП для гостя заказа.
		/// </summary>
		/// <response code="204">ГП успешно напечатан</response>
		/// <response code="404">Заказ не найден</response>
		[Route("guests/{guestId:guid}/printGuestBill")]
		[HttpPost]
		[FrontUserAuthorize(RequiredPermissions = UserPermission.F_CPB)]
		public IHttpActionResult PrintGuestBillForGuest([Required] Guid orderId, [Required] Guid guestId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// Prints a guest bill for one guest only, with no fiscal cheque step, unlike
			// PrintGuestBill.
			_orderEditorFactory.Create(pluginOrder, User.Credentials).PrintGuestBillForGuest(guestId);
			return NoContent();
		}

		/// <summary>
		/// Удалить незакрытый заказ
		/// </summary>
		/// <response code="204">Незакрытый заказ удалён</response>
		[Route("")]
		[HttpDelete]
		public IHttpActionResult Delete([Required] Guid orderId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// Deletes a whole order that is not yet closed; the response is 204 when the editor
			// returns without error.
			_orderEditorFactory.Create(pluginOrder, User.Credentials).DeleteOrder();
			return NoContent();
		}

		/// <summary>
		/// Готовит определенный курс в заказе 
		/// </summary>
		/// <response code="204">Курс успешно приготовлен</response>
		[Route("courses/{course:min(2):max(20)}/cook")]
		[HttpPut]
		public IHttpActionResult CookCourse([Required] Guid orderId, [Required] CourseNumber course)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(pluginOrder, User.Credentials).CookCourse(course);
			return NoContent();
		}

		/// <summary>
		/// Добавляет гостя в заказ
		/// </summary>
		/// <response code="204">Гость успешно добавлен</response>
		/// <response code="404">Заказ не найден</response>
		[Route("guests")]
		[HttpPost]
		public IHttpActionResult AddGuest([Required] Guid orderId, [Required] Guid id,
			[Required] string name)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(pluginOrder, User.Credentials).AddGuest(id, name);
			return NoContent();
		}

		/// <summary>
		/// Удаляет гостя заказа
		/// </summary>
		/// <response code="204">Гость успешно удален из заказа</response>
		/// <response code="404">Заказ не найден</response>
		[Route("guests/{guestId:guid}")]
		[HttpDelete]
		public IHttpActionResult DeleteGuest([Required] Guid orderId, [Required] Guid guestId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// Unlike AddCoperto and MoveItemsFromAnotherGuests, this action has no 404 for an
			// unknown guest. The FirstOrDefault result, null when nothing matches, goes to the
			// editor as is.
			var guest = pluginOrder.FrontOrder.Guests.FirstOrDefault(x => x.Id == guestId);

			_orderEditorFactory.Create(pluginOrder, User.Credentials).DeleteGuest(guest);

			return NoContent();
		}

		/// <summary>
		/// Переименовывает гостя заказа.
		/// </summary>
		/// <response code="204">Гость переименован</response>
		/// <response code="400">Имя гостя является пустым или не задано</response>
		/// <response code="404">Заказ не был найден</response>
		[Route("guests/{guestId:guid}/name")]
		[HttpPatch]
		public IHttpActionResult RenameOrderGuest([Required] Guid orderId, [Required] Guid guestId, [Required] string value)
		{
			// The name is checked before the order lookup. A blank or whitespace-only name
			// therefore gives 400 even when the order does not exist.
			if (string.IsNullOrWhiteSpace(value))
				return BadRequest("Guest name must contain a value");

			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(pluginOrder, User.Credentials).RenameOrderGuest(guestId, value);
			return NoContent();
		}

		/// <summary>
		/// Удалить скидку
		/// </summary>
		[Route("discounts/{discountId:guid}")]
		[HttpDelete]
		public IHttpActionResult DeleteDiscount([Required] Guid orderId, [Required] Guid discountId)
		{
			var order = TryGetOrder(orderId);
			if (order == null)
				return OrderNotFound(orderId);

			// Returns the discounts still active after removal, the same shape that AddDiscount
			// returns.
			var activeDiscounts = _orderEditorFactory.Create(order, User.Credentials).DeleteDiscount(discountId);

			return Ok(activeDiscounts);
		}

		/// <summary>
		/// Печатает позиции заказов
		/// </summary>
		[Route("items/print")]
		[HttpPut]
		public IHttpActionResult PrintItems([Required] Guid orderId, [Required] IReadOnlyList<Guid> items)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// Despite the route name, the editor's method prints only the items not yet printed
			// among the listed ids.
			_orderEditorFactory.Create(pluginOrder, User.Credentials).PrintNotPrintedItems(items);

			return NoContent();
		}

		/// <summary>
		/// Добавляет продуктовую позицию в конец заказа для гостя.
		/// </summary>
		/// <response code="204">Заказ содержит гостя</response>
		/// <response code="400">Не верные данные в orderProduct</response>
		/// <response code="404">Заказ не найден</response>
		[Route("guests/{guestId:guid}/items")]
		[HttpPost]
		public IHttpActionResult AddProductItem([Required] Guid orderId, [Required] Guid guestId, [Required] OrderProduct orderProduct)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// The product is appended at the end of the guest's items. Validation of orderProduct
			// happens in the editor, not here.
			_orderEditorFactory.Create(pluginOrder, User.Credentials).AddProductItem(guestId, orderProduct);

			return NoContent();
		}

		/// <summary>
		/// Добавляет коперто в заказ для гостя
		/// </summary>
		/// <response code="204">Заказ и гость найдены</response>
		/// <response code="404">Заказ или гость не найдены</response>
		[Route("guests/{guestId:guid}/coperto")]
		[HttpPost]
		public IHttpActionResult AddCoperto([Required] Guid orderId, [Required] Guid guestId, [Required] OrderCoperto orderCoperto)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// The guest must belong to this order. Otherwise the action returns 404 before the
			// editor is created.
			var guest = pluginOrder.FrontOrder.Guests.FirstOrDefault(x => x.Id == guestId);
			if (guest == null)
				return NotFound($"Guest with id {guestId} not found.");

			_orderEditorFactory.Create(pluginOrder, User.Credentials).AddOrderCoperto(guest, orderCoperto);

			return NoContent();
		}

		/// <summary>
		/// Переносит список элементов в конец заказа для данного гостя
		/// </summary>
		/// <response code="204">Метод отработал без ошибок</response>
		/// <response code="404">Заказ, гость или одна из позиций не найдены</response>
		[Route("guests/{guestId:guid}/items")]
		[HttpPatch]
		public IHttpActionResult MoveItemsFromAnotherGuests(
			[Required] Guid orderId,
			[Required] Guid guestId,
			[Required] IReadOnlyList<Guid> itemsIds)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			var guest = pluginOrder.FrontOrder.Guests.FirstOrDefault(x => x.Id == guestId);
			if (guest == null)
				return NotFound($"Guest with id {guestId} doesn't exist.");

			// Every id is resolved before anything moves. One unknown id returns 404 with the
			// order left untouched, so a move is never partly applied.
			var items = new List<IOrderRootItem>();
			foreach (var itemId in itemsIds)
			{
				// Items are looked up only among this order's root items, so ids from another
				// order or nested ids count as not found.
				var item = pluginOrder.FrontOrder.Items.FirstOrDefault(x => x.Id == itemId);
				if (item == null)
					return NotFound($"Item with id {itemId} doesn't exist.");

				items.Add(item);
			}

			// The items keep the order of itemsIds, which decides their order at the end of the
			// guest's list. A duplicate id adds the same item twice.
			_orderEditorFactory.Create(pluginOrder, User.Credentials).MoveItemsWithinOrder(guest, items);

			return NoContent();
		}

		/// <summary>
		/// Изменить комментарии в заказе
		/// </summary>
		[Route("comment")]
		[HttpPut]
		public IHttpActionResult ChangeComment([Required] Guid orderId,
			[FromUri(BinderType = typeof (TypeConverterModelBinder))] string value)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(pluginOrder, User.Credentials).ChangeComment(value);
			// This action returns 200 with an empty body, unlike the 204 NoContent returned by the
			// other edits.
			return Ok();
		}

		/// <summary>
		/// Перемешивает местами указанные позиции заказа
		/// </summary>
		[Route("items/mix")]
		[HttpPut]
		public IHttpActionResult MixOrderItems([Required] Guid orderId, [Required] IReadOnlyList<Guid> items)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// The listed ids are passed through as given, with no existence check here, unlike
			// MoveItemsFromAnotherGuests.
			_orderEditorFactory.Create(pluginOrder, User.Credentials).MixOrderItems(items);
			return NoContent();
		}

		/// <summary>
		/// Печатает Фискальный Чек по данному заказу.
		/// </summary>
		/// <response code="204">Фискальный чек успешно напечатан</response>
		/// <response code="404">Заказ не найден</response>
		[Route("fiscalCheque")]
		[HttpPatch]
		[FrontUserAuthorize(RequiredPermissions = UserPermission.F_FISC_BP)]
		public IHttpActionResult PrintFiscalCheque([Required] Guid orderId)
		{
			var pluginOrder = TryGetOrder(orderId);
			if (pluginOrder == null)
				return OrderNotFound(orderId);

			// This route requires F_FISC_BP itself, whereas PrintGuestBill checks the same flag at
			// runtime.
			_orderEditorFactory.Create(pluginOrder, User.Credentials).PrintFiscalCheque();
			return NoContent();
		}

		/// <summary>
		/// Если заказ содержит товары, требующие маркировки, то этим методом можно принудительно снять
		/// обязательство сканировать коды маркировки
		/// </summary>
		[Route("skip-scanning-marking-codes")]
		[HttpPut]
		public IHttpActionResult SkipScanningMarkingCodes([Required] Guid orderId)
		{
			var order = TryGetOrder(orderId);
			if (order == null)
				return OrderNotFound(orderId);

			// Lifts the requirement to scan marking codes for the order's marked goods, so payment
			// can go ahead without them.
			_orderEditorFactory.Create(order, User.Credentials).SkipScanningMarkingCodes();
			return NoContent();
		}

		/// <summary>
		/// Returns null when the repository has no such order. Every action checks for this first
		/// and answers through OrderNotFound before building an editor.
		/// </summary>
		private PluginOrder TryGetOrder(Guid orderId)
		{
			return _orderRepository.TryGet(orderId);
		}
	}
}
