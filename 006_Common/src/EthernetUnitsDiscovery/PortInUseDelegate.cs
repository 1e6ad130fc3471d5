namespace Common.EthernetUnitsDiscovery
{
    /// <summary>
    /// A port could not be bound; return true to try binding it again.
    /// </summary>
    public delegate bool PortInUseDelegate(System.Net.Sockets.ProtocolType protocol, int portNumber);
}
