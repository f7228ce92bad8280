/*
 * Snapshots active streets, treating a null collection as empty and dropping null entries. Each
 * street keeps its id, its name and its city name, or null when it has no city.
 */
using System.Collections.Generic;
using System.Linq;
using IxveZa.Core;

namespace IxveZa.Front
{
    internal sealed class IikoStreetCatalog : IStreetCatalog
    {
        public IReadOnlyList<StreetSnapshotItem> ReadActive()
        {
            var streets = Resto.Front.Api.PluginContext.Operations.GetActiveStreets();
            return (streets ?? Enumerable.Empty<Resto.Front.Api.Data.Brd.IStreet>())
                .Where(x => x != null)
                .Select(x => new StreetSnapshotItem(x.Id, x.Name, x.City != null ? x.City.Name : null))
                .ToList()
                .AsReadOnly();
        }
    }
}
