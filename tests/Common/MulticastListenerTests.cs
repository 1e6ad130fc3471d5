/*
 * Checks MulticastListener using a loopback UdpClient in place of a unit. Announcements from
 * addresses outside IPFilter are dropped silently. Accepted ones are answered with "ACK" on the
 * response port and raise UnitFound. When the group port is taken, PortInUse is raised, and its
 * return value decides whether the listener tries again.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common.EthernetUnitsDiscovery;
using Xunit;

namespace Tests.Common
{
    [Collection(FixedPortsCollection.NAME)]
    public class MulticastListenerTests
    {
        /// <summary>
        /// Fixed port numbers, which is why the class joins the FixedPortsCollection.
        /// </summary>
        const int GROUP_PORT = 18300;
        const int RESPONSE_PORT = 18301;

        [Fact]
        public void EveryAcceptedAnnouncementRaisesUnitFound()
        {
            var listener = new MulticastListener("224.2.0.5", GROUP_PORT, RESPONSE_PORT);
            var found = new List<string>();
            // ServeForever returns while the test goes on, so the handler can run on another
            // thread; the list is therefore locked.
            listener.UnitFound += unit => { lock (found) found.Add(unit.IpAddress); };
            // Neither entry matches loopback, so the first announcement must be ignored.
            listener.IPFilter = ";10.0.0.177";
            listener.ServeForever();

            // Bound to RESPONSE_PORT so the listener's ACK reaches this client.
            using (var unit = new UdpClient(new IPEndPoint(IPAddress.Loopback, RESPONSE_PORT)))
            {
                unit.Client.ReceiveTimeout = 5000;
                byte[] announcement = Encoding.ASCII.GetBytes("unit");
                try
                {
                    unit.Send(announcement, announcement.Length, new IPEndPoint(IPAddress.Loopback, GROUP_PORT));
                    Thread.Sleep(300);
                    lock (found)
                        Assert.Empty(found);

                    // The wildcard entry matches the loopback sender.
                    listener.IPFilter = "10.0.0.177;127.0.0.*";
                    unit.Send(announcement, announcement.Length, new IPEndPoint(IPAddress.Loopback, GROUP_PORT));
                    IPEndPoint from = null;
                    Assert.Equal("ACK", Encoding.ASCII.GetString(unit.Receive(ref from)));
                    unit.Send(announcement, announcement.Length, new IPEndPoint(IPAddress.Loopback, GROUP_PORT));
                    // Waiting for the second ACK makes sure both events were raised before Stop.
                    unit.Receive(ref from);
                }
                finally
                {
                    listener.Stop();
                }
            }
            // One entry per accepted announcement; the filtered one left none.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1" }, found);
        }

        [Fact]
        public void BusyPortRaisesPortInUse()
        {
            using (var holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                holder.Bind(new IPEndPoint(IPAddress.Any, 0));
                int port = ((IPEndPoint)holder.LocalEndPoint).Port;

                var listener = new MulticastListener("224.2.0.5", port, RESPONSE_PORT);
                var reported = new List<int>();
                // Returning true while fewer than two reports exist asks for one retry and then
                // gives up, so the handler is called twice.
                listener.PortInUse += (protocol, p) => { reported.Add(p); return reported.Count < 2; };
                listener.ServeForever();
                listener.Stop();
                Assert.Equal(new[] { port, port }, reported);
            }
        }
    }
}
