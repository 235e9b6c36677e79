/*
 * Checks the System.Text.Json output of the domain types. An order and its items are written with
 * a "$type" discriminator next to their fields, and a restaurant region is written as its culture
 * name and text direction.
 */
using System.Globalization;
using System.Text.Json;
using Waiter.Shared.Domain;
using Waiter.Shared.Domain.MenuAggregate;
using Waiter.Shared.Domain.OrderAggregate;
using Xunit;

namespace Waiter.Shared.Tests
{
    public class OrderJsonTests
    {
        [Fact]
        public void Order_items_are_written_with_their_kind_and_fields()
        {
            // Declared as Order rather than Tab, so serialization goes through the base type and
            // must emit the "Tab" discriminator.
            Order order = new Tab("Bar 1");
            var product = new OrderProduct(Guid.NewGuid(), new Product(Guid.NewGuid(), "Water", 2m, 0, "100")) { Amount = 3 };
            order.Guests.Add(new Guest(Guid.NewGuid(), "Guest 1", new List<OrderItem> { product }));

            var json = JsonSerializer.Serialize(order);

            Assert.Contains("\"$type\":\"Tab\"", json);
            Assert.Contains("\"$type\":\"OrderProduct\"", json);
            Assert.Contains("\"Amount\":3", json);
            Assert.Contains("\"Name\":\"Water\"", json);
        }

        [Fact]
        public void Restaurant_region_is_written_without_the_culture_object()
        {
            // "ar-SA" is used because it is a right-to-left culture, which makes IsRightToLeft
            // true in the output.
            var json = JsonSerializer.Serialize(new RestaurantConfiguration { Region = new RestaurantRegion(CultureInfo.GetCultureInfo("ar-SA")) });

            Assert.Contains("\"Name\":\"ar-SA\"", json);
            Assert.Contains("\"IsRightToLeft\":true", json);
        }
    }
}
