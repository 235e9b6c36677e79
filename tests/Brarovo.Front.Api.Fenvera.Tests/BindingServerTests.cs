/*
 * Starts the OWIN binding server in-process on port 8922 and drives one new order id through every
 * ClientOrderBindingService call against it. It covers the checked flag, adding and reading a
 * binding, saving the binding and the user, the in-use flag, and removal. After removal each
 * earlier read must come back empty or false.
 */
using System;
using Brarovo.Front.Api.Fenvera.Core;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.Store;
using Microsoft.Owin.Hosting;
using Xunit;

namespace Brarovo.Front.Api.Fenvera.Tests
{
    public class BindingServerTests
    {
        [Fact]
        public void EveryRouteAnswersThroughClientOrderBindingService()
        {
            // The using block stops the server when the test ends, so the client has to point at
            // exactly the address the server listens on.
            using (WebApp.Start<Startup>("http://127.0.0.1:8922"))
            {
                var client = new ClientOrderBindingService("http://127.0.0.1:8922", null);
                var orderId = Guid.NewGuid();

                Assert.False(client.OrderIsChecked(orderId));
                client.SetSkipOrder(orderId);
                Assert.True(client.OrderIsChecked(orderId));

                client.AddBinding(orderId, new User { UserId = "1001", Barcode = "100001" }, 1234.5m);
                var binding = client.GetBinding(orderId);
                Assert.Equal(1234.5m, binding.Sum);

                binding.PaymentAdded = true;
                client.SaveBinding(orderId, binding);
                client.SaveUserInfo(orderId, new User { UserId = "1001", OperationId = 7 });
                binding = client.GetBinding(orderId);
                Assert.True(binding.PaymentAdded);
                Assert.Equal(7, client.GetUser(orderId).OperationId);

                client.SetOrderInUse(orderId);
                Assert.True(client.OrderIsInUse(orderId));

                // One Remove call is checked against every kind of state set above: binding, user,
                // in-use flag and checked flag.
                client.Remove(orderId);
                Assert.Null(client.GetBinding(orderId));
                Assert.Null(client.GetUser(orderId));
                Assert.False(client.OrderIsInUse(orderId));
                Assert.False(client.OrderIsChecked(orderId));
            }
        }
    }
}
