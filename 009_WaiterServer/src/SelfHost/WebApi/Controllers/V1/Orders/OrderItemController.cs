/*
 * Serves HTTP endpoints that change one item of one order: its marking code, price, size,
 * modifiers, course, comment, amount, serving and cooking state, deletion, splitting and mixing.
 * Every action first loads the order by id through the repository and returns the order-not-found
 * result when it is missing. Most actions then find the item in the front order's items by
 * interface type and id, and return 404 when it is absent. The change is made by an editor that
 * the factory builds for this request with the caller's credentials. The marking code is the
 * exception: it is validated here and handed to the marking provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Http;
using System.Web.Http.ModelBinding.Binders;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application.Marking;
using WaiterServer.Application.Orders;
using WaiterServer.SelfHost.WebApi.Attributes;
using WaiterServer.Infrastructure.ApiModel;
using WaiterServer.Infrastructure.Orders;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Marking;
using Waiter.Shared.Network.DTO;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Orders
{
	/// <summary>
	/// Both route segments are constrained to guid, so a request whose ids are not GUIDs does not
	/// match any action here.
	/// </summary>
	[RoutePrefix("api/v1/orders/{orderId:guid}/items/{itemId:guid}")]
	public class OrderItemController : RestApiController
	{
		private readonly IOrderRepository _orderRepository;
		private readonly IOrderEditorFactory _orderEditorFactory;
		private readonly IMarkingProvider _markingProvider;

		/// <summary>
		/// All three dependencies are stored as given. No editor is kept between calls, because
		/// each action builds a fresh one bound to the loaded order and the current user.
		/// </summary>
		public OrderItemController(IOrderRepository orderRepository, IOrderEditorFactory orderEditorFactory, IMarkingProvider markingProvider)
		{
			_orderRepository = orderRepository;
			_orderEditorFactory = orderEditorFactory;
			_markingProvider = markingProvider;
		}

		/// <summary>
		/// PATCH on the item root sets the marking code. reqId is bound from the URI through a
		/// type-converter binder and forwarded unchanged, so it stays null when the query omits it.
		/// </summary>
		[Route("")]
		[HttpPatch]
		public IHttpActionResult SetMarkingCode([Required] Guid orderId, [Required] Guid itemId, [Required] [MarkingCode] string markingCode,
			[FromUri(BinderType = typeof(TypeConverterModelBinder))]
			string reqId = null)
		{
			var order = TryGetOrder(orderId);
			if(order is null)
				return OrderNotFound(orderId);
			// Only items implementing IOrderProductItem are searched, so an existing id of another
			// item kind still yields 404.
			var orderItem = order.FrontOrder.Items.OfType<IOrderProductItem>().FirstOrDefault(x => x.Id == itemId);
			if(orderItem == null)
				return NotFound($"Item with id {itemId} doesn't exist.");

			var markingCodeValidator = new MarkingCodeValidator();
			// Uniqueness is checked against the domain order, not the front order, and before the
			// product check, so a duplicate code is reported first.
			if(!markingCodeValidator.IsUniqueMarkingCode(markingCode, order.Order)) return BadRequest("Marking code is not unique");
			// The same id is looked up again among all guests' items in the domain order to reach
			// the product that the ownership check needs. First throws if no OrderProduct has that
			// id.
			var product = order.Order.Guests.SelectMany(x => x.Items).OfType<OrderProduct>().First(x => x.Id == itemId);
			if(!markingCodeValidator.IsMarkingCodeBelongsToProduct(markingCode, product.Product)) return BadRequest($"Marking code does not belongs to product {product.Product.Name}");

			// Reached only when the item exists and both validator checks pass.
			_markingProvider.SetOrderItemMarkingCode(order.FrontOrder, orderItem, markingCode, reqId);
			return NoContent();
		}

		/// <summary>
		/// The Range attribute allows zero and bounds the value from above. As with the marking
		/// code, the item must be an IOrderProductItem.
		/// </summary>
		[Route("openPrice")]
		[HttpPut]
		public IHttpActionResult SetOpenPrice([Required] Guid orderId, [Required] Guid itemId, [Required] [Range(0, 9.99999999999E9)] decimal value)
		{
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);
			var orderItem = order.FrontOrder.Items.OfType<IOrderProductItem>().FirstOrDefault(x => x.Id == itemId);
			if (orderItem == null)
				return NotFound($"Item with id {itemId} doesn't exist.");

			_orderEditorFactory.Create(order, User.Credentials).SetOpenPrice(orderItem, value);

			return NoContent();
		}

		[Route("size")]
		[HttpPut]
		public IHttpActionResult SetOrderItemSize([Required] Guid orderId, [Required] Guid itemId, [Required] Guid value)
		{
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);
			// Size, modifiers, course, comments, amount and split all filter on IOrderCookingItem,
			// which differs from the open-price filter. An id can therefore be accepted by one
			// endpoint and rejected by another.
			var orderItem = order.FrontOrder.Items.OfType<IOrderCookingItem>().FirstOrDefault(x => x.Id == itemId);
			if (orderItem == null)
				return NotFound($"Item with id {itemId} doesn't exist.");

			_orderEditorFactory.Create(order, User.Credentials).SetOrderItemSize(orderItem, value);
			return NoContent();
		}

		[Route("modifiers")]
		[HttpPut]
		public IHttpActionResult SetOrderItemModifiers([Required] Guid orderId, [Required] Guid itemId, [Required] IReadOnlyList<OrderModifier> modifiers)
		{
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);
			var orderItem = order.FrontOrder.Items.OfType<IOrderCookingItem>().FirstOrDefault(x => x.Id == itemId);
			if (orderItem == null)
				return NotFound($"Item with id {itemId} doesn't exist.");

			_orderEditorFactory.Create(order, User.Credentials).SetOrderItemModifiers(orderItem, modifiers);
			return NoContent();
		}

		[Route("course")]
		[HttpPut]
		public IHttpActionResult SetOrderItemCourse([Required] Guid orderId, [Required] Guid itemId, [Required] OrderItemCourse value)
		{
			// Enum.IsDefined rejects numeric values that have no named member, which model binding
			// would otherwise let through. The check runs before the order is loaded, so a bad
			// course returns 400 even for an unknown order.
			if (!Enum.IsDefined(typeof(OrderItemCourse), value))
				return BadRequest("Course must be in the range between -1 and 20.");
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);
			var orderItem = order.FrontOrder.Items.OfType<IOrderCookingItem>().FirstOrDefault(x => x.Id == itemId);
			if (orderItem == null)
				return NotFound($"Item with id {itemId} doesn't exist.");

			_orderEditorFactory.Create(order, User.Credentials).SetOrderItemCourse(orderItem, value);
			return NoContent();
		}

		[Route("comment")]
		[HttpDelete]
		public IHttpActionResult DeleteOrderItemComment([Required] Guid orderId, [Required] Guid itemId)
		{
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);
			var orderItem = order.FrontOrder.Items.OfType<IOrderCookingItem>().FirstOrDefault(x => x.Id == itemId);
			if (orderItem == null)
				return NotFound($"Item with id {itemId} doesn't exist.");

			_orderEditorFactory.Create(order, User.Credentials).DeleteOrderItemComment(orderItem);
			return NoContent();
		}

		[Route("amount")]
		[HttpPut]
		public IHttpActionResult SetOrderItemAmount([Required] Guid orderId, [Required] Guid itemId, [Required] decimal value)
		{
			// Both bounds are inclusive: 0.001 and 999 pass, while 0.0009 and 999.5 are rejected.
			// This check also runs before the order lookup.
			if (value < 0.001m || value > 999)
				return BadRequest("Amount must be in the range between 0,001 and 999.");
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);
			var orderItem = order.FrontOrder.Items.OfType<IOrderCookingItem>().FirstOrDefault(x => x.Id == itemId);
			if (orderItem == null)
				return NotFound($"Item with id {itemId} doesn't exist.");

			_orderEditorFactory.Create(order, User.Credentials).SetOrderItemAmount(orderItem, value);
			return NoContent();
		}

		[Route("comment")]
		[HttpPut]
		public IHttpActionResult SetOrderItemComment([Required] Guid orderId, [Required] Guid itemId, [Required] string value)
		{
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);
			var orderItem = order.FrontOrder.Items.OfType<IOrderCookingItem>().FirstOrDefault(x => x.Id == itemId);
			if (orderItem == null)
				return NotFound($"Item with id {itemId} doesn't exist.");

			_orderEditorFactory.Create(order, User.Credentials).SetOrderItemComment(orderItem, value);
			return NoContent();
		}

		[Route("")]
		[HttpDelete]
		public IHttpActionResult DeleteUnprintedItem([Required] Guid orderId, [Required] Guid itemId)
		{
			// No item lookup happens here: the raw itemId goes straight to the editor, so an
			// unknown item is handled there rather than answered with 404. The unserve, cook,
			// serve and guest-split actions below follow the same pattern.
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(order, User.Credentials).DeleteUnpintedOrderItem(itemId);
			return NoContent();
		}

		[Route("unserve")]
		[HttpPut]
		public IHttpActionResult UnserveItem([Required] Guid orderId, [Required] Guid itemId)
		{
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(order, User.Credentials).UnserveOrderCookingItem(itemId);
			return NoContent();
		}

		[Route("cook")]
		[HttpPut]
		public IHttpActionResult CookProduct([Required] Guid orderId, [Required] Guid itemId)
		{
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(order, User.Credentials).CookProduct(itemId);
			return NoContent();
		}

		[Route("serve")]
		[HttpPut]
		public IHttpActionResult ServeItem([Required] Guid orderId, [Required] Guid itemId)
		{
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(order, User.Credentials).ServeOrderCookingItem(itemId);
			return NoContent();
		}

		[Route("splitBetweenGuests")]
		[HttpPatch]
		public IHttpActionResult SplitOrderItemBetweenGuests([Required] Guid orderId, [Required] Guid itemId, [Required] IReadOnlyList<GuestSplit> splits)
		{
			// The splits list is passed to the editor as bound, with no checks here on its
			// contents or on the item.
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);

			_orderEditorFactory.Create(order, User.Credentials).SplitOrderItemBetweenGuests(itemId, splits);
			return NoContent();
		}

		[Route("split")]
		[HttpPatch]
		public IHttpActionResult SplitOrderItem([Required] Guid orderId, [Required] Guid itemId, [Required] decimal amount)
		{
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);
			var orderItem = order.FrontOrder.Items.OfType<IOrderCookingItem>().FirstOrDefault(x => x.Id == itemId);
			if (orderItem == null)
				return NotFound($"Item with id {itemId} doesn't exist.");

			_orderEditorFactory.Create(order, User.Credentials).SplitOrderItem(orderItem, amount);
			return NoContent();
		}

		/// <summary>
		/// Kept routable despite the Obsolete mark; the attribute only warns code that calls this
		/// method directly.
		/// </summary>
		[Obsolete("Use /items/mix in OrderController")]
		[Route("mix")]
		[HttpPut]
		public IHttpActionResult MixOrderItems([Required] Guid orderId, [Required] Guid itemId, [Required] MixOrderItemsRequestDto mixOrderItemsRequestDto)
		{
			var order = TryGetOrder(orderId);
			if (order is null)
				return OrderNotFound(orderId);

			// The HashSet removes a duplicate when ConsecutiveItemId equals itemId, leaving a
			// single id. The list order follows set enumeration, which HashSet does not promise to
			// keep as written.
			_orderEditorFactory.Create(order, User.Credentials).MixOrderItems(new HashSet<Guid>
			{
				itemId,
				mixOrderItemsRequestDto.ConsecutiveItemId
			}.ToList());
			return NoContent();
		}


		/// <summary>
		/// Callers treat null as an unknown order. The result exposes FrontOrder, searched for
		/// items, and Order, holding guests' items, and it is passed whole to the editor factory.
		/// </summary>
		private Domain.Models.PluginOrder TryGetOrder(Guid orderId)
		{
			return _orderRepository.TryGet(orderId);
		}
	}
}
