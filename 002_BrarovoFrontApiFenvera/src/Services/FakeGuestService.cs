/*
 * Puts a placeholder client on an order so the order carries a guest, or takes it off again.
 * Nothing happens unless the add-guest-icon setting is on; otherwise both methods return at once.
 * Both methods look the client up by its fixed name using admin credentials. Only adding creates
 * that client when the search finds none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Fenvera;

namespace Brarovo.Front.Api.Fenvera.Services
{
    public sealed class FakeGuestService
    {
        private const string FakeGuestName = "Гость Test";
        private const string FakeGuestPhone = "+79999999999";
        private readonly bool _isAddGuestIconEnabled;

        public FakeGuestService(bool isAddGuestIconEnabled)
        {
            _isAddGuestIconEnabled = isAddGuestIconEnabled;
        }

        public void TryAddFakeGuest(IOperationService os, IOrder order)
        {
            if (!_isAddGuestIconEnabled)
            {
                return;
            }
            
            // Credentials come from the admin PIN on every call, so the search, creation and order
            // change all run with them.
            var credentials = os.AuthenticateByPin(Plugin.AdminPin);
            // Uses the first client the search returns if several match the name.
            var client = os.SearchClients(FakeGuestName, credentials).FirstOrDefault();

            if (client == null)
            {
                client = CreateFakeGuest(os, credentials);
            }

            // Guards the result of creation as well as that of the search before touching the
            // order.
            if (client != null)
            {
                PluginContext.Log.Info("[Plugin:EditOrderButtonCallback] trying to add guest to order");

                os.AddClientToOrder(order, client, credentials);
            }
        }

        public void TryRemoveFakeGuest(IOperationService os, IOrder order)
        {
            if (!_isAddGuestIconEnabled)
            {
                return;
            }
            
            var credentials = os.AuthenticateByPin(Plugin.AdminPin);
            var client = os.SearchClients(FakeGuestName, credentials).FirstOrDefault();

            // Removing never creates the client; when the search finds no match, the order is left
            // unchanged.
            if (client != null)
            {
                PluginContext.Log.Info("[Plugin:EditOrderButtonCallback] trying to remove guest from order");
                os.RemoveOrderClient(order, client, credentials);
            }
        }

        /// <summary>
        /// Creates a client with a fresh id, the fixed name and a single main phone, using the same
        /// credentials as the caller.
        /// </summary>
        private Data.Brd.IClient CreateFakeGuest(IOperationService os, Data.Security.ICredentials credentials) => os.CreateClient(
            Guid.NewGuid(),
            FakeGuestName,
            new List<PhoneDto>
            {
                new PhoneDto
                {
                    PhoneValue = FakeGuestPhone,
                    IsMain = true
                }
            },
            null,
            DateTime.Now,
            credentials);
    }
}
