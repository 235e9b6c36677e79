/*
 * Builds the main screen data for a user in one response. It carries short forms of all cached
 * orders, the user's favourite table positions, new reservations from the reserve cache and the
 * current menu date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Waiter.Shared.Dto;
using WaiterServer.Application.Factories;
using WaiterServer.Application.MenuService;
using WaiterServer.Infrastructure.Bookings;
using WaiterServer.Infrastructure.HttpHost.NancyExtensions;
using WaiterServer.Infrastructure.Orders;
using Nancy;
namespace WaiterServer.Application.WebApi.Controllers
{
  public class MainViewDataController : PluginController
  {
    private readonly IWaiterFavouriteTables _favouriteTables;
    private readonly IOrderCache _orderCache;
    private readonly IReserveCache _reserveCache;
    private readonly IMenuProvider _menuProvider;

    public MainViewDataController(
      IWaiterFavouriteTables favouriteTables,
      IOrderCache orderCache,
      IReserveCache reserveCache,
      IMenuProvider menuProvider)
    {
      _favouriteTables = favouriteTables;
      _orderCache = orderCache;
      _reserveCache = reserveCache;
      _menuProvider = menuProvider;
    }

    public Task<Response> GetMainviewdata(Guid userid)
    {
      // A user with no stored favourites gets an empty positions list instead of null, so the DTO
      // always carries a list.
      bool isFavoriteTablesExits = _favouriteTables.Value.TryGetValue(userid, out List<UserPreferPosition> favoriteUserTables);
      var dto = new MainViewDataDto(
        new ShotOrdersAndPostions
        {
          OrderShots = _orderCache.Orders.Select(new Func<WaiterServer.Domain.Models.PluginOrder, Waiter.Shared.Domain.OrderShort>(OrderShortFactory.Create)).ToList(),
          Positions = isFavoriteTablesExits
            ? favoriteUserTables
            : new List<UserPreferPosition>()
        }, _reserveCache.NewReserves);
      dto.MenuDate = _menuProvider.Menu.Date;

      return AsJson(dto).AsTask();
    }
  }
}
