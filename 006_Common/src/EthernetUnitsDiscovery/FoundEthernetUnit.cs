/*
 * Holds a discovered unit's IP address as a value whose equality and hash code depend only on that
 * string.
 */
namespace Common.EthernetUnitsDiscovery
{
    public class FoundEthernetUnit
    {
        string __IpAddress;

        public FoundEthernetUnit(string ip) { __IpAddress = ip; }

        public string IpAddress { get { return __IpAddress; } }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is FoundEthernetUnit))
                return false;

            FoundEthernetUnit other = (FoundEthernetUnit)obj;

            // Ordinal string comparison, so addresses differing in case or padding count as
            // different units.
            return this.__IpAddress == other.__IpAddress;
        }

        public override int GetHashCode()
        {
            return this.__IpAddress.GetHashCode();
        }
    }
}
