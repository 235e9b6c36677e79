/*
 * Describes one outgoing POST that tells a mobile notification service which dishes are ready for
 * a waiter. The object carries the waiter, department, table and cooking items. The HTTP client
 * context sends it, taking the path, method, extra headers and body from these overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Arbus.Network.Abstractions;
using Arbus.Network.ContentSerializers;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application.Extensions;
using Table = Brarovo.Front.Api.Data.Organization.Sections.ITable;
using DirnesReadyNotificationDto = Waiter.Shared.Dto.MobileNotifications.DishesReadyNotificationDto;

namespace WaiterServer.Infrastructure.MobileNotifications
{
    public class DishesReadyNotificationEndpoint : ApiEndpoint
    {
        private readonly Guid _userId;
        private readonly Guid _departmentId;
        private readonly Table _table;
        private readonly IReadOnlyList<IOrderCookingItem> _cookingItems;

        /// <summary>
        /// Every instance returns this one static dictionary, so it must not be changed for a
        /// single request.
        /// </summary>
        private static readonly Dictionary<string, string> _requestHeaders = new(1)
        {
            { "Authorization", "<authorization-token>" }
        };
        
        public override string Path => "https://mobile-notifications.example/api/v1/notifications/mobile/dishes-ready";

        public override HttpMethod Method => HttpMethod.Post;
        
        public override Dictionary<string, string>? AdditionalHeaders => _requestHeaders;
        
        public DishesReadyNotificationEndpoint(Guid userId, Guid departmentId, Table table, IReadOnlyList<IOrderCookingItem> cookingItems)
        {
            _userId = userId;
            _departmentId = departmentId;
            _table = table;
            _cookingItems = cookingItems;
        }
        
        public override HttpContent CreateContent()
        {
            // Each cooking item becomes one ready dish with its ID and product name, so three
            // items give a list of three. The DTO also carries the table's number and ID.
            var dishes = _cookingItems
                .Select(x => new DirnesReadyNotificationDto.ReadyDish(x.Id, x.GetProductName()))
                .ToList();

            var dto = new DirnesReadyNotificationDto(_userId, _departmentId, _table.Number, _table.Id, dishes);
            return JsonContentSerializer.Serialize(dto);
        }

    }
}
