// Stand-in for the DriveMate Ethernet unit (a device that runs its own server). It listens on 127.0.0.1 on the
// unit's ports, reads the client's frames (Int32 length + check byte + payload) and answers them with the project's
// own BinaryDataFormatter and QuickCommandSerializer. Commands are looked up by name in a table: standard commands
// (DataPacket in, DataPacket out), quick commands (positional fields in and out) and quick commands without answer.
// It also pushes notifications (port 5555) and large data (port 4445), answers the information port (6666),
// the multi-unit protocol (4774 commands, 5775 liveness echo) and announces itself to a discovery listener by UDP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Communication;

namespace DSEthernetUnit
{
    /// <summary>
    /// The unit's server. Handlers are registered by name; Start opens every port, Stop closes them and every connection.
    /// </summary>
    public partial class EthernetUnit
    {
        public const int GPIO_PORT = 3333;
        public const int SEND_RECEIVE_PORT = 4444;
        public const int NOTIFY_PORT = 5555;
        public const int LARGE_PORT = 4445;
        public const int INFORMATION_PORT = 6666;
        public const int MULTI_UNIT_PORT = 4774;
        public const int MULTI_UNIT_MONITOR_PORT = 5775;
        public const int DISCOVERY_PORT = 18300;

        const byte FRAME_CHECK = 1;

        /// <summary>
        /// A standard command: its parameters in, the answer's parameters out.
        /// </summary>
        public delegate object[] StandardHandler(CommandPacket command, Connection client);

        /// <summary>
        /// A quick command: the formatter stands after the base data; it writes the answer's fields to Answer.
        /// </summary>
        public delegate void QuickHandler(QuickRequest request, List<byte> answer);

        readonly Dictionary<string, StandardHandler> __Standard = new Dictionary<string, StandardHandler>();
        readonly Dictionary<string, QuickHandler> __Quick = new Dictionary<string, QuickHandler>();
        readonly Dictionary<string, QuickHandler> __QuickWithoutAnswer = new Dictionary<string, QuickHandler>();
        readonly List<TcpListener> __Listeners = new List<TcpListener>();
        readonly List<Connection> __Connections = new List<Connection>();
        readonly List<string> __Log = new List<string>();
        readonly IPAddress __Address;
        volatile bool __Running;

        public EthernetUnit()
            : this(IPAddress.Loopback)
        { }

        public EthernetUnit(IPAddress address)
        {
            __Address = address;
            // The unit and its clients share the class mapping of the atadevices.* data classes and enums.
            _ = ATADevices.Ethernet.DSEthernetModule.Instance;
            // The clients also send these enums under their host names: the unit knows them as mapped classes too.
            foreach (Type type in new[] { typeof(ATADevices.IDERegister), typeof(ATADevices.DataDirection), typeof(ATADevices.HashType),
                typeof(ATADevices.MediaScanType), typeof(ATADevices.FillType) })
                if (!CommunicationClassMapping.HasServerClassName(type.FullName))
                    CommunicationClassMapping.AddClassMapping(type.FullName, "atadevices.Enums." + type.Name);
            RegisterUnitCommands();
            RegisterDiskCommands();
            RegisterGpioCommands();
            RegisterSerialCommands();
        }

        public void RegisterStandard(string name, StandardHandler handler)
        {
            __Standard[name] = handler;
        }

        public void RegisterQuick(string name, QuickHandler handler)
        {
            __Quick[name] = handler;
        }

        public void RegisterQuickWithoutAnswer(string name, QuickHandler handler)
        {
            __QuickWithoutAnswer[name] = handler;
        }

        /// <summary>
        /// Client-to-unit notifications received on the notify port, in order.
        /// </summary>
        public List<CommandPacket> ReceivedNotifications { get; } = new List<CommandPacket>();

        public void Start()
        {
            __Running = true;
            foreach (int port in new[] { GPIO_PORT, SEND_RECEIVE_PORT, NOTIFY_PORT, LARGE_PORT, INFORMATION_PORT, MULTI_UNIT_PORT, MULTI_UNIT_MONITOR_PORT })
            {
                var listener = new TcpListener(__Address, port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                __Listeners.Add(listener);
                var thread = new Thread(() => AcceptLoop(listener, port)) { IsBackground = true, Name = "Unit port " + port };
                thread.Start();
            }
        }

        /// <summary>
        /// Closes every port and connection (as the unit does when it restarts) and its disks' image files.
        /// </summary>
        public void Stop()
        {
            __Running = false;
            foreach (TcpListener listener in __Listeners)
                listener.Stop();
            __Listeners.Clear();
            DropConnections();
            lock (__Channels)
                foreach (UnitChannel unitChannel in __Channels.Values)
                    foreach (UnitDisk disk in unitChannel.Disks)
                        disk?.Close();
        }

        /// <summary>
        /// Closes the clients' connections but keeps listening.
        /// </summary>
        public void DropConnections()
        {
            lock (__Connections)
            {
                foreach (Connection connection in __Connections)
                    connection.Close();
                __Connections.Clear();
            }
        }

        /// <summary>
        /// Sends a notification to every client connected to the notify port.
        /// </summary>
        public void Notify(CommandPacket notification)
        {
            byte[] payload = new BinaryDataFormatter().Serialize(new CommandPacketAdapter().TransformToDataPacket(notification));
            foreach (Connection connection in ConnectionsOn(NOTIFY_PORT))
                connection.SendFrame(payload);
        }

        /// <summary>
        /// Pushes a SendLargeData frame to every client connected to the large-data port: a read's result (index into
        /// SCSIResult), LBA, time, read id, source and target power, and the data.
        /// </summary>
        public void PushLargeData(byte resultIndex, long lba, int time, long uid, byte sourcePower, byte targetPower, byte[] data)
        {
            var formatter = new BinaryDataFormatter();
            var frame = new List<byte>();
            formatter.SerializeBaseData(Commands.SEND_LARGE_DATA, 0, 0, 0, false, frame);
            frame.Add(resultIndex);
            frame.AddRange(formatter.Serialize(lba));
            frame.AddRange(formatter.Serialize(time));
            frame.AddRange(formatter.Serialize(uid));
            frame.Add(sourcePower);
            frame.Add(targetPower);
            frame.AddRange(formatter.SerializeByteArray(data));
            foreach (Connection connection in ConnectionsOn(LARGE_PORT))
                connection.SendFrame(frame.ToArray());
        }

        /// <summary>
        /// Announces the unit to a discovery listener (the address is passed in: a test gives 127.0.0.1).
        /// </summary>
        public void Announce(IPAddress listener)
        {
            using (var udp = new UdpClient(new IPEndPoint(__Address, 0)))
            {
                byte[] announcement = Encoding.ASCII.GetBytes("DSEthernetUnit");
                udp.Send(announcement, announcement.Length, new IPEndPoint(listener, DISCOVERY_PORT));
            }
        }

        /// <summary>
        /// How many clients are connected to the port.
        /// </summary>
        public int ClientCount(int port)
        {
            return ConnectionsOn(port).Count;
        }

        /// <summary>
        /// The last lines of the unit's log (every command it handled).
        /// </summary>
        public string[] LastLogRecords(int count)
        {
            lock (__Log)
                return __Log.GetRange(Math.Max(0, __Log.Count - count), Math.Min(count, __Log.Count)).ToArray();
        }

        void WriteLog(string text)
        {
            lock (__Log)
                __Log.Add(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }

        List<Connection> ConnectionsOn(int port)
        {
            lock (__Connections)
                return __Connections.FindAll(c => c.Port == port);
        }

        void AcceptLoop(TcpListener listener, int port)
        {
            while (__Running)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                var connection = new Connection(socket, port);
                lock (__Connections)
                    __Connections.Add(connection);
                var thread = new Thread(() => Serve(connection)) { IsBackground = true, Name = "Unit client on " + port };
                thread.Start();
            }
        }

        void Serve(Connection connection)
        {
            try
            {
                if (connection.Port == MULTI_UNIT_MONITOR_PORT)
                {
                    // Liveness: every byte is answered with byte + 1.
                    var one = new byte[1];
                    while (connection.Socket.Receive(one) == 1)
                    {
                        one[0]++;
                        connection.Socket.Send(one);
                    }
                    return;
                }

                if (connection.Port == LARGE_PORT)
                {
                    // The client only listens here; wait until it goes.
                    connection.Socket.Receive(new byte[1]);
                    return;
                }

                byte[] payload;
                while ((payload = connection.ReceiveFrame()) != null)
                {
                    byte[] answer = Dispatch(payload, connection);
                    if (answer != null)
                        connection.SendFrame(answer);
                    if (connection.Port == INFORMATION_PORT)
                        return;
                }
            }
            catch (SocketException)
            { }
            catch (IOException)
            { }
            catch (ObjectDisposedException)
            { }
            finally
            {
                connection.Close();
                lock (__Connections)
                    __Connections.Remove(connection);
            }
        }

        byte[] Dispatch(byte[] payload, Connection connection)
        {
            if (payload.Length == 1)
                return new[] { payload[0] }; // ping

            var formatter = new BinaryDataFormatter();
            string name;
            byte controller, channel, device;
            bool isException;
            formatter.DeserializeBaseData(payload, out name, out controller, out channel, out device, out isException);
            WriteLog("port " + connection.Port + ": " + name);

            if (connection.Port == NOTIFY_PORT)
            {
                CommandPacket notification = new CommandPacketAdapter().TransformToCommandPacket(formatter.Deserialize(payload));
                lock (ReceivedNotifications)
                    ReceivedNotifications.Add(notification);
                HandleNotification(notification);
                return null;
            }

            QuickHandler quick;
            if (__QuickWithoutAnswer.TryGetValue(name, out quick))
            {
                try
                {
                    quick(new QuickRequest(formatter, payload, connection, controller, channel, device), new List<byte>());
                }
                catch (Exception e)
                {
                    WriteLog(name + " failed: " + e.Message);
                }
                return null;
            }

            var answer = new List<byte>();
            if (__Quick.TryGetValue(name, out quick))
            {
                try
                {
                    var fields = new List<byte>();
                    quick(new QuickRequest(formatter, payload, connection, controller, channel, device), fields);
                    formatter.SerializeBaseData(name, controller, channel, device, false, answer);
                    answer.AddRange(fields);
                }
                catch (Exception e)
                {
                    answer.Clear();
                    formatter.SerializeBaseData(name, controller, channel, device, true, answer);
                    answer.AddRange(formatter.SerializeName(e.Message));
                }
                return answer.ToArray();
            }

            var adapter = new CommandPacketAdapter();
            DataPacket result;
            try
            {
                StandardHandler standard;
                if (!__Standard.TryGetValue(name, out standard))
                    throw new NotSupportedException("Unknown command " + name);
                CommandPacket command = adapter.TransformToCommandPacket(formatter.Deserialize(payload));
                object[] parameters = standard(command, connection);
                result = adapter.TransformToDataPacket(new CommandPacket(name, controller, channel, device, false, parameters));
            }
            catch (Exception e)
            {
                result = new DataPacket(name, controller, channel, device, true,
                    new[] { new DataValue(typeof(string), typeof(Exception).Name, e.Message) });
            }
            return formatter.Serialize(result);
        }

        /// <summary>
        /// The fields of a quick command, read in order.
        /// </summary>
        public class QuickRequest
        {
            public QuickRequest(BinaryDataFormatter formatter, byte[] payload, Connection client, byte controller, byte channel, byte device)
            {
                Formatter = formatter;
                Payload = payload;
                Client = client;
                Controller = controller;
                Channel = channel;
                Device = device;
            }

            public byte Controller { get; }
            public byte Channel { get; }
            public byte Device { get; }

            public BinaryDataFormatter Formatter { get; }
            public byte[] Payload { get; }
            public Connection Client { get; }
        }

        /// <summary>
        /// One accepted client socket.
        /// </summary>
        public class Connection
        {
            readonly object __SendLock = new object();

            public Connection(Socket socket, int port)
            {
                Socket = socket;
                Port = port;
            }

            public Socket Socket { get; }
            public int Port { get; }

            public string ClientAddress
            {
                get { return ((IPEndPoint)Socket.RemoteEndPoint).Address.ToString(); }
            }

            /// <summary>
            /// Reads one frame; null when the client has gone.
            /// </summary>
            public byte[] ReceiveFrame()
            {
                byte[] header = new byte[5];
                if (!ReceiveExactly(header))
                    return null;
                int length = BitConverter.ToInt32(header, 0);
                if (length < 0 || header[4] != FRAME_CHECK)
                    throw new IOException("Bad frame header");
                byte[] payload = new byte[length];
                return ReceiveExactly(payload) ? payload : null;
            }

            public void SendFrame(byte[] payload)
            {
                byte[] frame = new byte[5 + payload.Length];
                BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
                frame[4] = FRAME_CHECK;
                payload.CopyTo(frame, 5);
                lock (__SendLock)
                    Socket.Send(frame);
            }

            public void Close()
            {
                try
                {
                    Socket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                { }
                catch (ObjectDisposedException)
                { }
                Socket.Close();
            }

            bool ReceiveExactly(byte[] buffer)
            {
                int read = 0;
                while (read < buffer.Length)
                {
                    int n = Socket.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
                    if (n == 0)
                        return false;
                    read += n;
                }
                return true;
            }
        }
    }
}
