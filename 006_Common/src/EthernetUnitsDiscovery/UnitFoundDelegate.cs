/*
 * Reports a discovered unit; MulticastListener calls it from its listening thread.
 */
namespace Common.EthernetUnitsDiscovery
{
    public delegate void UnitFoundDelegate(FoundEthernetUnit unit);
}
