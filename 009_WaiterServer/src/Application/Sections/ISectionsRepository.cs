/*
 * Supplies all sections as one read-only list of Section objects.
 */
using System.Collections.Generic;
using Waiter.Shared.Domain;

namespace WaiterServer.Application.Sections
{
    public interface ISectionsRepository
    {
        IReadOnlyList<Section> GetSections();
    }
}
