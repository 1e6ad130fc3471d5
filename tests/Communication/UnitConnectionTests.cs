/*
 * Runs CommandPacketRouter against an EthernetUnit listening on 127.0.0.1. The constructor starts
 * the unit and connects a router for every test, and Dispose stops both, so each test gets a fresh
 * pair. Requests go through Send and Ping and are answered by the unit. Notifications flow from
 * the unit to a registered Handler, and from the router to the unit, whose flags the tests poll
 * with WaitFor. Further tests cover the separate large-data port, the firmware and address scripts
 * of ServerScriptCaller, and MultipleCommandPacketRouter, which finds units through their
 * announcements. The collection attribute keeps these tests from running alongside others that use
 * the same fixed ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common.EthernetUnitsDiscovery;
using Communication;
using Communication.Services;
using DSEthernetUnit;
using Xunit;

namespace Tests.Communication
{
    /// <summary>
    /// The client against the Ethernet unit stand-in on 127.0.0.1.
    /// </summary>
    [Collection(FixedPortsCollection.NAME)]
    public class UnitConnectionTests : IDisposable
    {
        /// <summary>
        /// The unit is started before the router connects, because ConnectToServer needs something
        /// listening.
        /// </summary>
        readonly EthernetUnit __Unit = new EthernetUnit();
        readonly CommandPacketRouter __Router;

        public UnitConnectionTests()
        {
            __Unit.Start();
            __Router = new CommandPacketRouter("127.0.0.1");
            __Router.ConnectToServer();
        }

        public void Dispose()
        {
            // Tests that already stopped the router skip a second Stop; the unit is stopped in
            // every case.
            if (__Router.IsConnected)
                __Router.Stop();
            __Unit.Stop();
        }

        class Handler : IServerNotificationHandler
        {
            public readonly List<CommandPacket> Received = new List<CommandPacket>();
            public readonly ManualResetEventSlim Arrived = new ManualResetEventSlim(false);

            /// <summary>
            /// Records each routed packet; returning null sends no answer packet back.
            /// </summary>
            public CommandPacket Route(CommandPacket command)
            {
                lock (Received)
                    Received.Add(command);
                // The event is set after the packet is added, so a waiter that wakes finds the
                // packet in the list.
                Arrived.Set();
                return null;
            }
        }

        static void WaitFor(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, 10000));
        }

        [Fact]
        public void ConnectsAnswersAndStops()
        {
            Assert.True(__Router.IsConnected);
            // The unit answers the version request with a fixed string.
            Assert.Equal("2.6.9", __Router.Send(new CommandPacket(Commands.GET_SERVER_VERSION)).Parameters[0]);
            Assert.Equal(77, __Router.Ping(77));
            Assert.Equal("127.0.0.1", __Router.GetConnectedUserIP());

            __Router.Stop();
            Assert.False(__Router.IsConnected);
            // Once stopped, the router can no longer send.
            Assert.ThrowsAny<Exception>(() => __Router.Send(new CommandPacket(Commands.GET_SERVER_VERSION)));
        }

        [Fact]
        public void PingsAndSendsFromSeveralThreadsGetTheirOwnAnswers()
        {
            // One task sends version requests while four threads ping at the same time. Thread t
            // pings t * 50 + i % 50, so thread 3 uses 150 to 199 and no two threads share a value.
            // Each answer must echo its own request's value.
            Task sends = Task.Run(() =>
            {
                for (int i = 0; i < 100; i++)
                    Assert.Equal("2.6.9", __Router.Send(new CommandPacket(Commands.GET_SERVER_VERSION)).Parameters[0]);
            });
            Parallel.For(0, 4, thread =>
            {
                for (int i = 0; i < 100; i++)
                    Assert.Equal((byte)(thread * 50 + i % 50), __Router.Ping((byte)(thread * 50 + i % 50)));
            });
            sends.Wait();
        }

        [Fact]
        public void AnswerCutShortRaisesInsteadOfWaitingForever()
        {
            // The handler writes a short fixed byte sequence and closes the connection without a
            // proper answer, so the router receives an answer that ends too soon.
            __Unit.RegisterQuickWithoutAnswer("CUT", (request, answer) =>
            {
                request.Client.Socket.Send(new byte[] { 100, 0, 0, 0, 1 }.Concat(new byte[10]).ToArray());
                request.Client.Close();
            });
            Task send = Task.Run(() => __Router.Send(new CommandPacket("CUT")));
            // Wait rethrows the send's failure; if the send still hung after ten seconds, Wait
            // would return false and the assertion would fail.
            Assert.ThrowsAny<Exception>(() => send.Wait(10000));
        }

        [Fact]
        public void ExceptionAnswerRaisesCommunicationException()
        {
            var e = Assert.Throws<CommunicationException>(() => __Router.Send(new CommandPacket("NO_SUCH_COMMAND", 1)));
            Assert.Equal("[DSEthernet] Unknown command NO_SUCH_COMMAND", e.Message);
            // An error answer leaves the connection usable for the next request.
            Assert.Equal("2.6.9", __Router.Send(new CommandPacket(Commands.GET_SERVER_VERSION)).Parameters[0]);
        }

        [Fact]
        public void NotificationsTravelBothWays()
        {
            var handler = new Handler();
            __Router.SetNotificationHandler(handler);
            // A 150000-character text makes this notification far larger than the short packets
            // used elsewhere, and it must arrive whole.
            string longText = new string('d', 150000);
            __Unit.Notify(new CommandPacket(Commands.COM_DATA_RECEIVED, longText, 5));
            Assert.True(handler.Arrived.Wait(10000));
            CommandPacket received = handler.Received[0];
            Assert.Equal(Commands.COM_DATA_RECEIVED, received.CommandName);
            Assert.Equal(new object[] { longText, 5 }, received.Parameters);

            __Router.Notify(new CommandPacket(Commands.ABORT_OPERATION));
            // Notifications get no answer, so the test polls the unit's flag until first the abort
            // and then its cancellation take effect.
            WaitFor(() => __Unit.AbortRequested);
            __Router.Notify(new CommandPacket(Commands.CANCEL_ABORT_OPERATION));
            WaitFor(() => !__Unit.AbortRequested);
        }

        [Fact]
        public void LargeDataReachesItsHandler()
        {
            var handler = new Handler();
            __Router.SetLargeDataHandler(handler);
            // Large data travels over its own connection; the wait makes sure the unit has
            // accepted that connection before anything is pushed.
            __Router.ConnectToLargePort();
            WaitFor(() => __Unit.ClientCount(EthernetUnit.LARGE_PORT) == 1);

            // 4096 bytes that count from 0 to 255 and repeat.
            byte[] sectors = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
            __Unit.PushLargeData(3, 2048, 8, 99, 0x50, 0, sectors);
            Assert.True(handler.Arrived.Wait(10000));
            // The parameters arrive typed as byte, long, int, long, byte, byte and byte array, in
            // the order they were passed to PushLargeData.
            Assert.Equal(new object[] { (byte)3, 2048L, 8, 99L, (byte)0x50, (byte)0, sectors }, handler.Received[0].Parameters);
        }

        [Fact]
        public void FirmwareUpdateStartsAndFinishes()
        {
            // Builds a real zip archive with one script entry; a plain temporary file serves as
            // the non-zip case.
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("update.sh").Open()))
                writer.Write("echo update");
            string notZip = Path.GetTempFileName();
            try
            {
                // A file that is not a zip archive is refused with CommunicationException.
                Assert.Throws<CommunicationException>(() => ServerScriptCaller.UpdateFirmwareStart(__Router, notZip));
                Assert.True(ServerScriptCaller.UpdateFirmwareStart(__Router, zip));
                // A second start while the first update is unfinished returns false.
                Assert.False(ServerScriptCaller.UpdateFirmwareStart(__Router, zip)); // busy until finished

                ServerScriptCaller.UpdateFirmwareFinish(__Router);
                Assert.True(__Router.IsConnected);
                // After the finish, the unit holds the exact bytes of the uploaded archive.
                Assert.Equal(File.ReadAllBytes(zip), __Unit.InstalledFirmware);
            }
            finally
            {
                File.Delete(zip);
                File.Delete(notZip);
            }
        }

        [Fact]
        public void AddressUpdateChangesTheUnitsAddresses()
        {
            ServerScriptCaller.UpdateWellaLinIP(__Router, new List<string> { "127.0.0.2", "127.0.0.3" });
            // The test polls until the unit's address list holds both addresses, then reads them
            // back with GET_SERVER_IPS.
            WaitFor(() => __Unit.ServerIPs.Count == 2);
            Assert.Equal(new object[] { "127.0.0.2", "127.0.0.3" }, __Router.Send(new CommandPacket(Commands.GET_SERVER_IPS)).Parameters);

            // The single-address variant replaces the list, leaving only the new address.
            ServerScriptCaller.UpdateOldWellaLinIP(__Router, "127.0.0.4");
            WaitFor(() => __Unit.ServerIPs.Count == 1);
            Assert.Equal("127.0.0.4", __Unit.ServerIPs[0]);
        }

        [Fact]
        public void MultipleRouterFindsAnnouncedUnitAndSendsToIt()
        {
            // The constructor's list names SCRIPT_UPDATE_FIRMWARE_START. Below, an error on an
            // ordinary command surfaces as ErrorOnUnitException, while a failure of this listed
            // command surfaces as CommunicationException.
            var router = new MultipleCommandPacketRouter(new[] { "SCRIPT_UPDATE_FIRMWARE_START" });
            var found = new ManualResetEventSlim(false);
            router.UnitFound += unit => found.Set();
            // The filter is set to the loopback address before Initialize.
            router.UpdateIPFilter("127.0.0.1");
            router.Initialize();
            try
            {
                // The unit's announcement is what lets the router find it and raise UnitFound.
                __Unit.Announce(IPAddress.Loopback);
                Assert.True(found.Wait(10000));
                FoundEthernetUnit unit = router.AvailableUnits.Single();
                WaitFor(() => router.IsConnected(unit));

                Assert.Equal("2.6.9", router.Send(unit, new CommandPacket(Commands.GET_SERVER_VERSION)).Parameters[0]);
                Assert.Throws<ErrorOnUnitException>(() => router.Send(unit, new CommandPacket("NO_SUCH_COMMAND")));
                Assert.Throws<CommunicationException>(() => router.Send(unit, new CommandPacket("SCRIPT_UPDATE_FIRMWARE_START", new byte[] { 1 })));

                found.Reset();
                // Reconnect empties the list of units, so finding the unit again needs a fresh
                // announcement.
                router.Reconnect();
                Assert.Empty(router.AvailableUnits);
                __Unit.Announce(IPAddress.Loopback);
                Assert.True(found.Wait(10000));
                WaitFor(() => router.IsConnected(router.AvailableUnits.Single()));
            }
            finally
            {
                // The router is stopped in finally, so it is stopped even when an assertion fails.
                router.Stop();
            }
        }

        [Fact]
        public void MultipleRouterStopsBeforeItStarts()
        {
            // Stop on a router that was never initialized must return without throwing.
            new MultipleCommandPacketRouter(new string[0]).Stop();
        }

        [Fact]
        public void BadAddressRaisesCommunicationException()
        {
            // 300 is out of range for an IPv4 octet, so connecting fails with a
            // CommunicationException.
            Assert.ThrowsAny<CommunicationException>(() => new CommandPacketRouter("300.1.2.3").ConnectToServer());
        }
    }
}
