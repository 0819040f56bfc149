/*
 * Adds AddRange to Collection<T>, appending items one at a time in enumeration order.
 */
using System.Collections.ObjectModel;

namespace Unity.Licensing.EntitlementResolver.Xml;

public static class CollectionExtensions
{
    public static void AddRange<T>(this Collection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}
