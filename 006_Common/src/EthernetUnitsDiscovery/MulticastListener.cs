/*
 * Discovers network units by waiting on a UDP port on a background thread, joined to a multicast
 * group when possible. ServeForever binds the port, asking PortInUse whether to retry when binding
 * fails, and then starts Listen. Each datagram whose sender passes IPFilter is answered with an
 * ASCII acknowledgement on the response port and then reported through UnitFound. Stop ends the
 * loop by clearing and closing the shared client.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Common.EthernetUnitsDiscovery
{
    /// <summary>
    /// Listens on the units' multicast group port for announcements. Every announcement from an address that passes
    /// IPFilter is reported by UnitFound and is answered at the unit's own address on the response port.
    /// </summary>
    public class MulticastListener
    {
        const string ACKNOWLEDGE = "ACK";

        readonly IPAddress __GroupAddress;
        readonly int __GroupPort;
        readonly int __ResponsePort;

        UdpClient __Client;
        Thread __Thread;
        volatile string __IPFilter = "";

        public event UnitFoundDelegate UnitFound;

        public event PortInUseDelegate PortInUse;

        public MulticastListener(string groupAddress, int groupPort, int responsePort)
        {
            __GroupAddress = IPAddress.Parse(groupAddress);
            __GroupPort = groupPort;
            __ResponsePort = responsePort;
        }

        /// <summary>
        /// ';'-separated addresses (wildcards allowed) of the units to accept; empty accepts every unit.
        /// </summary>
        public string IPFilter
        {
            get { return __IPFilter; }
            // Null is stored as empty, which accepts every sender; the field is volatile because
            // Listen reads it on its own thread.
            set { __IPFilter = value ?? ""; }
        }

        /// <summary>
        /// Binds the group port and starts listening in the background.
        /// </summary>
        public void ServeForever()
        {
            // A second call while listening does nothing, and after a failed bind nothing is
            // started.
            if (__Thread != null)
                return;

            UdpClient client = Bind();
            if (client == null)
                return;

            __Client = client;
            __Thread = new Thread(Listen);
            __Thread.IsBackground = true;
            __Thread.Name = "Multicast listener";
            __Thread.Start();
        }

        public void Stop()
        {
            UdpClient client = __Client;
            // Cleared before closing, so that when the closed socket makes Receive fail, Listen
            // finds null and returns instead of retrying.
            __Client = null;
            if (client != null)
                client.Close();
            if (__Thread != null)
            {
                __Thread.Join();
                __Thread = null;
            }
        }

        UdpClient Bind()
        {
            while (true)
            {
                UdpClient client = new UdpClient(AddressFamily.InterNetwork);
                try
                {
                    // Address reuse lets other listeners on the host share the group port.
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    client.Client.Bind(new IPEndPoint(IPAddress.Any, __GroupPort));
                }
                catch (SocketException)
                {
                    client.Close();
                    PortInUseDelegate portInUse = PortInUse;
                    // No handler, or one returning false, gives up and ServeForever starts
                    // nothing; a true result loops to retry with a new client.
                    if (portInUse == null || !portInUse(ProtocolType.Udp, __GroupPort))
                        return null;
                    continue;
                }

                try
                {
                    client.JoinMulticastGroup(__GroupAddress);
                }
                catch (SocketException)
                {
                    // No multicast route: announcements sent straight to this host still arrive.
                }
                return client;
            }
        }

        void Listen()
        {
            while (true)
            {
                UdpClient client = __Client;
                if (client == null)
                    return;

                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    client.Receive(ref sender);
                }
                catch (SocketException)
                {
                    // Socket errors are retried, and the next pass returns if Stop has cleared the
                    // client.
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                string ip = sender.Address.ToString();
                if (!PassesFilter(ip))
                    continue;

                // The unit is answered before UnitFound runs, so a slow handler does not delay the
                // acknowledgement.
                Acknowledge(client, sender.Address);

                UnitFoundDelegate unitFound = UnitFound;
                if (unitFound != null)
                    unitFound(new FoundEthernetUnit(ip));
            }
        }

        void Acknowledge(UdpClient client, IPAddress unit)
        {
            byte[] answer = Encoding.ASCII.GetBytes(ACKNOWLEDGE);
            try
            {
                // Sent to the unit's address on the response port, not to the port it sent from;
                // failures are ignored.
                client.Send(answer, answer.Length, new IPEndPoint(unit, __ResponsePort));
            }
            catch (SocketException)
            { }
            catch (ObjectDisposedException)
            { }
        }

        bool PassesFilter(string ip)
        {
            bool any = false;
            foreach (string entry in __IPFilter.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                any = true;
                if (new Wildcard(entry.Trim()).IsMatch(ip))
                    return true;
            }
            // True when the filter has no entries, so an empty or ';'-only filter accepts every
            // sender; otherwise only a matching entry lets a sender through.
            return !any;
        }
    }
}
