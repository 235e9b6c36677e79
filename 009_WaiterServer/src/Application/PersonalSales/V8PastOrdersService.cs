/*
 * Fetches closed orders from Front, keeps them as ClosedOrderDto (close time, discounted sum,
 * waiter id), and answers interval queries from that cache. _from and _to mark the interval the
 * cache is known to cover. They start inverted (MaxValue/MinValue), which means nothing is covered
 * yet. GetPastOrders reads from the cache when the request fits inside those bounds. Otherwise it
 * fetches only the missing edges, then widens the bounds. UpdateTodayPastOrders adds the last
 * hour's orders without touching the bounds.
 */
namespace WaiterServer.Application.PersonalSales
{
    using Microsoft.Extensions.Logging;
    using Brarovo.Front.Api;
    using Brarovo.Front.Api.Data.Orders;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Waiter.Shared.Network.DTO.PersonalSales;
    using WaiterServer.Infrastructure.DependencyInjection;
    using WaiterServer.Infrastructure.Logging;
    using WaiterServer.Shared;

    /// <summary>
    /// Сервис получения и кеширования закрытых заказов из Front
    /// </summary>
    [Singleton(typeof(IPastOrdersService))]
    public class V8PastOrdersService : IPastOrdersService
    {
        private readonly IOperationService operationService;
        private readonly SemaphoreSlim _semaphore; // Семафор для синхронизации операций с UpdateTodayPastOrders в отношении _semaphore _closedOrdersAccessSemaphore _from _to _closedOrderDtos
        private readonly SemaphoreSlim _closedOrdersAccessSemaphore; // Семафор для синхронизации операций с _closedOrderDtos
        private readonly HashSet<ClosedOrderDto> _closedOrderDtos;
        private readonly ILogger<V8PastOrdersService> _logger;

        public V8PastOrdersService(IOperationService operationService)
        {
            this.operationService = operationService;
            _semaphore = new SemaphoreSlim(1, 1);
            _closedOrdersAccessSemaphore = new SemaphoreSlim(1, 1);
            _closedOrderDtos = new HashSet<ClosedOrderDto>();
            _logger = LogHost.GetLogger<V8PastOrdersService>();
            _from = DefaultFromTime;
            _to = DefaultToTime;
        }


        /// <summary>
        /// Здесь мы добавляем в кеш заказы, закрытые за последний час
        /// </summary>
        public async Task UpdateTodayPastOrders()
        {
            using (await SemaphoreScope.Enter(_semaphore).ConfigureAwait(false))
            {
                // Both ends use local time. DateTime.Now is read twice, so the window ends
                // slightly later than an hour after its start.
                var dateTime = DateTime.Now.AddHours(-1);
                var closedOrdersInLastHour = await GetClosedOrdersFromFront(dateTime, DateTime.Now).ConfigureAwait(false);
                using (await SemaphoreScope.Enter(_closedOrdersAccessSemaphore).ConfigureAwait(false))
                    closedOrdersInLastHour.ForEach(x => _closedOrderDtos.Add(x));
            }
        }


        private DateTime _from;
        private DateTime _to;


        /// <summary>
        /// На выходе список закрытых заказов
        /// Сервис возвращяет список закрытых заказов за интервал от from до to
        /// </summary>
        public async Task<List<ClosedOrderDto>> GetPastOrders(DateTime from, DateTime to)
        {
            // With 10:00–14:00 covered, a request for 11:00–13:00 is served from the cache. A
            // request for 09:00–15:00 fetches 09:00–10:00 and 14:00–15:00 first. While the bounds
            // are still inverted, this check fails for any normal interval.
            if (from >= _from && to <= _to) return await GetClosedOrdersFromCache(from, to).ConfigureAwait(false);
            await UpdateClosedOrdersList(from, to).ConfigureAwait(false);
            return await GetClosedOrdersFromCache(from, to).ConfigureAwait(false);
        }


        private async Task UpdateClosedOrdersList(DateTime from, DateTime to)
        {
            using (await SemaphoreScope.Enter(_semaphore).ConfigureAwait(false))
            {
                // The enumerable is lazy, so the fetches start, and read _from/_to, only when
                // Task.WhenAll enumerates it inside the semaphore.
                var tasks = GetMissingClosedOrdersFromFront(from, to);

                // If any fetch faults, WhenAll throws here. Nothing is then added and the bounds
                // stay as they were.
                var newClosedOrders = await Task.WhenAll(tasks).ConfigureAwait(false);
                using (await SemaphoreScope.Enter(_closedOrdersAccessSemaphore).ConfigureAwait(false))
                {
                    foreach (var newClosedOrder in newClosedOrders)
                    {
                        newClosedOrder.ForEach(x => { _closedOrderDtos.Add(x); });
                    }

                    // Because the edge fetches reach from the request to the old bounds, the
                    // widened interval has no gaps. With 10:00–12:00 covered, a request for
                    // 14:00–15:00 fetches 12:00–15:00.
                    _from = from < _from ? from : _from;
                    _to = to > _to ? to : _to;
                }
            }
        }


        private IEnumerable<Task<List<ClosedOrderDto>>> GetMissingClosedOrdersFromFront(DateTime from, DateTime to)
        {
            // The first fetch covers exactly the requested interval.
            if (_from == DefaultFromTime || _to == DefaultToTime)
            {
                yield return GetClosedOrdersFromFront(from, to);
                yield break;
            }

            if (from < _from)
                yield return GetClosedOrdersFromFront(from, _from);

            if (to > _to)
                yield return GetClosedOrdersFromFront(_to, to);
        }


        private Task<List<ClosedOrderDto>> GetClosedOrdersFromFront(DateTime from, DateTime to)
        {
            var tcs = new TaskCompletionSource<List<ClosedOrderDto>>();

            // The Front call is synchronous, so it runs on the thread pool; a failure faults the
            // returned task.
            Task.Run(() =>
            {
                try
                {
                    _logger.LogInformation("Retrieve past orders from Front. Interval: {From} - {To}", from, to);

                    // Null, deleted and storned orders are skipped. The amount is the sum of item
                    // SumWithDiscounts, and an order without a waiter gets Guid.Empty.
                    var closedOrdersList = operationService.GetPastOrders(default, from, to, false)
                                                                .Where(x => x != null && !x.Deleted && !x.Storned)
                                                                .Select(x => new ClosedOrderDto(
                                                                    x.CloseTime,
                                                                    x.Items.Sum(j => j.SumWithDiscounts),
                                                                    x.Waiter?.Id ?? Guid.Empty))
                                                                .ToList();
                    tcs.TrySetResult(closedOrdersList);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed to retrieve closed orders from front");

                    // The failure is passed on, so the caller does not widen _from/_to and that
                    // interval is requested again.
                    tcs.TrySetException(e);
                }
            });

            // The task is already running when it is returned. Callers only await it.
            return tcs.Task;
        }


        private async Task<List<ClosedOrderDto>> GetClosedOrdersFromCache(DateTime from, DateTime to)
        {
            using (await SemaphoreScope.Enter(_closedOrdersAccessSemaphore).ConfigureAwait(false))
                return _closedOrderDtos.Where(x => x.CloseTime >= from && x.CloseTime < to).ToList();
        }


        /// <summary>
        /// The bounds start inverted so that the first update takes from/to directly through the
        /// min/max comparisons.
        /// </summary>
        private static DateTime DefaultFromTime => DateTime.MaxValue;
        private static DateTime DefaultToTime => DateTime.MinValue;
    }
}
