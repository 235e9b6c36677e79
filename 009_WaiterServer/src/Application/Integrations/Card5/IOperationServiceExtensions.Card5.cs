/*
 * Saves and reads the Card5 wallets cached for an order as order external data under one fixed
 * key. Saving writes the whole list, replacing what was stored.
 */
using System.Collections.Generic;
using WaiterServer.Application.Integrations.Card5.Entities;
using Brarovo.Front.Api;
using WaiterServer.Application.Extensions;
using WaiterServer.Domain.Models;

namespace WaiterServer.Application.Integrations.Card5
{
	public static class IOperationServiceExtensions
	{
		private const string _externalDataWalletsKey = "iikoCard5.wallets";

		public static void SaveCardWallets(
			this IOperationService operations,
			 List<CachedWallet> wallets,
			 PluginOrder order)
			=> operations.SaveOrderExternalData(order, _externalDataWalletsKey, wallets);

		/// <summary>
		/// Reads from the order's FrontOrder, and returns a new empty list when nothing is stored
		/// under the key.
		/// </summary>
		public static IReadOnlyList<CachedWallet> GetCardWallets(
			this IOperationService operations,
			PluginOrder order)
			=> operations.GetOrderExternalData<List<CachedWallet>>(order.FrontOrder, _externalDataWalletsKey) ?? new List<CachedWallet>();
	}
}
