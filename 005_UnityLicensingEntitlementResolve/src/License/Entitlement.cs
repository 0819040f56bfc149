using System.Xml;

namespace Unity.Licensing.EntitlementResolver.License
{
    /// <summary>
    /// One entitlement granted by an entitlement group. Equal when identifier, count and custom
    /// data are equal, so the same entitlement read again on a reload is not a change.
    /// </summary>
    public class Entitlement : IEquatable<Entitlement>
    {
        public Entitlement(string identifier)
        {
            Identifier = identifier;
        }

        public Entitlement(string identifier, int count, XmlElement customData)
            : this(identifier)
        {
            Count = count;
            CustomData = customData;
        }

        public string Identifier { get; }

        public XmlElement CustomData { get; }

        public int Count { get; }

        public bool Equals(Entitlement other)
        {
            return other != null
                   && string.Equals(Identifier, other.Identifier, StringComparison.Ordinal)
                   && Count == other.Count
                   && string.Equals(CustomData?.OuterXml, other.CustomData?.OuterXml, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as Entitlement);

        public override int GetHashCode() => HashCode.Combine(Identifier, Count);
    }
}
