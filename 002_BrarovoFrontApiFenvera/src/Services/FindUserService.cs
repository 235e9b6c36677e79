/*
 * Lets the cashier find a loyalty user for an order. A phone or barcode is typed on a number
 * keyboard, the server is searched, one result is picked, and the choice is confirmed on an info
 * window. The loop repeats until a user is approved or the cashier cancels. Every failure or
 * cancel returns null.
 */
using System;
using System.Net;

using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.WPF;
using Brarovo.Front.Api.Fenvera.Models;

namespace Brarovo.Front.Api.Fenvera.Services
{
    public sealed class FindUserService
    {
        private readonly RestApi _client;

        public FindUserService(RestApi client)
        {
            _client = client;
        }

        public User TryFindUser(IOrder order)
        {
            User user = null;

            UserInfoResult searchUserResult;
            while (true)
            {
                try
                {
                    if (user == null)
                    {
                        // user is null whenever this block runs, so every return inside it gives
                        // null.
                        var result = NumberKeyboard.Show();

                        if (result.IsCancelled) return user;

                        // The leading '+' is stripped from a phone; for example, "+79001234567"
                        // becomes "79001234567". The field that is not used is sent as an empty
                        // string.
                        var request = new SearchDto
                        {
                            PointOfSale = PluginContext.Operations.GetHostRestaurant(),
                            Cashier = order.Cashier,
                            Phone = result.IsPhone ? result.Text?.TrimStart('+') : string.Empty,
                            Barcode = !result.IsPhone ? result.Text : string.Empty
                        };
                        var response = _client.SearchUser(request);

                        // Any non-OK status is shown as a not-found message and ends the search.
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            OkWindow.Show("Клиент не найден", "Fenvera");
                            return user;
                        }

                        var userResult = JsonConvert.DeserializeObject<SearchResponse>(response.Content);

                        user = SelectUserWindow.Show(userResult.Users, "Fenvera");
                        // Closing the selection without choosing a user goes back to the keyboard.
                        if (user == null) continue;
                    }
                }
                catch (Exception ex)
                {
                    // Errors from the keyboard, the search or parsing are shown and logged, and
                    // the search ends with null.
                    OkWindow.Show($"Произошла ошибка: {ex.Message}", "Fenvera");
                    PluginContext.Log.Error(ex.ToString());
                    return user;
                }

                searchUserResult = UserInfoWindow.Show(user);
                // Approve and Cancel end the loop. Any other result drops the user and starts a
                // new search.
                if (searchUserResult == UserInfoResult.Approve || searchUserResult == UserInfoResult.Cancel) break;
                user = null;
            }

            // Cancel on the info window discards the user that was shown.
            if (searchUserResult == UserInfoResult.Cancel) user = null;

            return user;
        }
    }
}
