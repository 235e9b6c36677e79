/*
 * Records, per waiter id, the table and section pairs that waiter has taken orders on, in a
 * dictionary registered as a singleton so entries outlive a single request.
 * AddTableToPreferredPositions finds the section holding the order's first table. It then either
 * creates the waiter's list with that position or appends the position when the pair is not yet
 * there.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using WaiterServer.Application.Factories;
using WaiterServer.Application.Sections;
using WaiterServer.Infrastructure.Containers;
using Waiter.Shared.Dto;
using Brarovo.Front.Api.Data.Orders;

namespace WaiterServer.Application
{
    [Singletone(typeof(IWaiterFavouriteTables))]
    public class WaiterFavouriteTables : IWaiterFavouriteTables
    {
        public ConcurrentDictionary<Guid, System.Collections.Generic.List<UserPreferPosition>> Value { get; } =
            new ConcurrentDictionary<Guid, System.Collections.Generic.List<UserPreferPosition>>();

        private readonly ISectionsHandler _sections;
        
        public WaiterFavouriteTables(ISectionsHandler sections)
        {
            _sections = sections;
        }

        public void AddTableToPreferredPositions(IOrder order)
        {
            // Needs at least one table on the order, since First throws otherwise; SingleOrDefault
            // yields null when no available section lists the table and throws when two or more
            // do.
            var sectionTable = _sections.AvailableSections.SingleOrDefault
                ( x => x.Tables.Any(t => t.Id == order.Tables.First().Id)
                );

            if (sectionTable == null)
                return;

            // First recorded order for this waiter: seed a one-element list and stop.
            if (!Value.Any(x => x.Key == order.Waiter.Id))
            {
                Value.TryAdd 
                    ( order.Waiter.Id, 
                        new System.Collections.Generic.List<UserPreferPosition>
                        {
                            new UserPreferPosition
                            {
                                Table = TableFactory.Create(order.Tables.First()),
                                SectionId = sectionTable.Id
                            }
                        }
                    );   
                return;
            }
            
            var currentValues = Value[order.Waiter.Id];
            
            // Duplicates are judged on table id plus section id, so the same table under another
            // section is stored as a separate entry.
            if (!currentValues.Any(x => x.Table.Id == order.Tables.First().Id && x.SectionId == sectionTable.Id))
                currentValues.Add(new UserPreferPosition
                {
                    Table = TableFactory.Create(order.Tables.First()),
                    SectionId = sectionTable.Id
                });
        }
    }
}
