using System;
using System.Net.Sockets;

namespace Communication.Tcp
{
    /// <summary>
    /// Transport packet data between host and remote parts of program 
    /// with help of DataPacket class and BinaryDataFormatter classes.
    /// </summary>
    public sealed class TcpPacketManager
    {
        /// <summary>
        /// Created eagerly when the type loads. Instance still refuses to return it until
        /// Initialize has set the gateway.
        /// </summary>
        private static readonly TcpPacketManager __Instance = new TcpPacketManager();
        /// <summary>
        /// Shared by every user of Instance. Calling Initialize again replaces the gateway for all
        /// of them.
        /// </summary>
        private static TcpPacketGateway __TcpPacketGateway;

        /// <summary>
        /// The private object lock on which allows two packets from "send-receive" channel to be sent one by one.  
        /// </summary>
        private readonly object __SendReceiveLockObject;

        /// <summary>
        /// The private object lock on which allows two packets from "send-receiveB" channel to be sent one by one.  
        /// </summary>
        private readonly object __SendReceiveLockObjectB;

        /// <summary>
        /// The private object lock on which allows two packets from "notify" channel to be sent one by one.  
        /// </summary>
        private readonly object __NotifyLockObject;

        /// <summary>
        /// The private object lock on which allows two packets from "gpio" channel to be sent one by one.  
        /// </summary>
        private readonly object __GPIOLockObject;

        /// <summary>
        /// The private object lock on which allows two packets from "information" channel to be sent one by one.  
        /// </summary>
        private readonly object __InformationLockObject;

        /// <summary>
        /// Occurs when data returne in response to the command on TcpPacketManager by calling Notify method and waits for response.
        /// </summary>
        public event CommandReceivedEventHandler NotificationReceived;

        /// <summary>
        /// Occurs when data is returned in response to the command on TcpPacketManager by calling Send method after received a large data.
        /// </summary>
        public event DataReceivedEventHandler LargeDataReceived;

        /// <summary>
        /// Private constructor of the <see cref="TcpPacketManager"/> class.
        /// </summary>
        private TcpPacketManager()
        {
            // There is one lock per channel. Calls on different channels can run at the same time,
            // while calls on the same channel are serialised so each request stays paired with its
            // reply.
            __SendReceiveLockObject = new object();

            __SendReceiveLockObjectB = new object();

            __NotifyLockObject = new object(); 
            
            __GPIOLockObject = new object();

            __InformationLockObject = new object(); 
        }

        /// <summary>
        /// The one and only instace of <see cref="TcpPacketManager"/> class.
        /// </summary>
        public static TcpPacketManager Instance
        {
            get 
            {
                // Throws InvalidOperationException until Initialize has been called.
                if (!IsInitialized())
                {
                    throw new InvalidOperationException();
                }

                return __Instance;
            }
        } // End property Instance

        /// <summary>
        /// Gets a value that indicates whether is TCPManager connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Reads the gateway directly, with no initialization check.
                return __TcpPacketGateway.IsConnected;
            }
        }

        public string CurrentIP
        {
            get
            {
                return __TcpPacketGateway.ServerHost;
            }
        }

        /// <summary>
        /// Determine whether the instance have been initialized with TcpPacketGateway class.
        /// </summary>
        /// <returns>True if the class have been initialized, False if the class have not been initialized.</returns>
        private static bool IsInitialized()
        {
            return __TcpPacketGateway != null;
        } // End method IsInitialized

        /// <summary>
        /// Initialize binding to a host and port for information transport.
        /// </summary>
        public static void Initialize(string host, ushort gpioPort, ushort sendReceivePort, ushort notifyPort)
        {
            if (String.IsNullOrEmpty(host))
            {
                throw new ArgumentException(null, "host");
            }

            // Only the host is validated. Any ushort port value, including zero, is passed to the
            // gateway.
            __TcpPacketGateway = new TcpPacketGateway(host, gpioPort, sendReceivePort, notifyPort);
        } // End method Initialize

        /// <summary>
        /// Serialize DataPacket, Send it, Waiting to answer, Deserialize answer
        /// </summary>
        /// <param name="dataPacket">DataPacket object which to be transmitted.</param>
        /// <returns>DataPacket object received from server.</returns>
        public DataPacket Send(DataPacket dataPacket)
        {
            if (dataPacket == null)
            {
                throw new ArgumentNullException("dataPacket");
            }

            // A new formatter is created on each call, so no formatter instance is shared between
            // threads.
            BinaryDataFormatter binaryDataFormatter = new BinaryDataFormatter();

            // Serialize message object to transmit to remote side of program.
            Byte[] content = binaryDataFormatter.Serialize(dataPacket);

            // Receive data from remote side of program.
            Byte[] replayMessage = null;

            // Only the gateway exchange runs under the lock. Serializing and deserializing happen
            // outside it and do not hold up other senders on this channel.
            lock (__SendReceiveLockObject)
            {
                replayMessage = __TcpPacketGateway.Send(content);
            }

            DataPacket responceObject = binaryDataFormatter.Deserialize(replayMessage);

            return responceObject;
        } // End method Send

        /// <summary>
        /// Serialize DataPacket, Send it, Waiting to answer, Deserialize answer in "SendReceiveInformation" sheme of sending.
        /// </summary>
        /// <param name="dataPacket">DataPacket object which to be transmitted.</param>
        /// <returns>DataPacket object received from server.</returns>
        public DataPacket SendInformation(DataPacket dataPacket)
        {
            if (dataPacket == null)
            {
                throw new ArgumentNullException("dataPacket");
            }

            BinaryDataFormatter binaryDataFormatter = new BinaryDataFormatter();

            // Serialize message object to transmit to remote side of program.
            Byte[] content = binaryDataFormatter.Serialize(dataPacket);

            // Receive data from remote side of program.
            Byte[] replayMessage = null;

            lock (__InformationLockObject)
            {
                replayMessage = __TcpPacketGateway.SendInformation(content);
            }

            DataPacket responceObject = binaryDataFormatter.Deserialize(replayMessage);

            return responceObject;
        } // End method SendInformation

        /// <summary>
        /// Serialize DataPacket, Send it to the GPIO port, Waiting to answer, Deserialize answer.
        /// </summary>
        /// <param name="dataPacket">DataPacket object which to be transmitted.</param>
        /// <returns>DataPacket object received from server.</returns>
        public DataPacket SendToGPIO(DataPacket dataPacket)
        {
            if (dataPacket == null)
            {
                throw new ArgumentNullException("dataPacket");
            }

            BinaryDataFormatter binaryDataFormatter = new BinaryDataFormatter();

            // Serialize message object to transmit to remote side of program.
            Byte[] content = binaryDataFormatter.Serialize(dataPacket);

            // Receive data from remote side of program.
            Byte[] replayMessage = null;

            lock (__GPIOLockObject)
            {
                replayMessage = __TcpPacketGateway.SendToGPIO(content);
            }

            DataPacket responceObject = binaryDataFormatter.Deserialize(replayMessage);

            return responceObject;
        } // End method SendToGPIO

        /// <summary>
        /// Serialize DataPacket, Send it, Do not waiting for answer.
        /// </summary>
        /// <param name="dataPacket">DataPacket object which to be transmitted.</param>
        public void SendWithoutAnswer(DataPacket dataPacket)
        {
            if (dataPacket == null)
            {
                throw new ArgumentNullException("dataPacket");
            }

            BinaryDataFormatter binaryDataFormatter = new BinaryDataFormatter();

            // Serialize message object to transmit to remote side of program.
            Byte[] content = binaryDataFormatter.Serialize(dataPacket);

            // Uses the same lock as Send, so a packet sent without waiting for an answer cannot
            // interleave with a pending request and reply on this channel.
            lock (__SendReceiveLockObject)
            {
                __TcpPacketGateway.SendWithoutAnswer(content);
            }
        }

        /// <summary>
        /// Listen to notify socket.
        /// </summary>
        public void Listen()
        {
            if (__TcpPacketGateway == null)
            {
                throw new ArgumentNullException("__tcpPacketGateway");
            }

            // Removing the handler first keeps it attached only once, even if Listen is called
            // repeatedly. Removing a handler that is not attached does nothing.
            __TcpPacketGateway.DataReceived -= TcpPacketGateway_DataReceived;
            __TcpPacketGateway.DataReceived += TcpPacketGateway_DataReceived;

            __TcpPacketGateway.ListenNotifySocket();
        } // End method Listen

        /// <summary>
        /// Stop listen to Notify socket.
        /// </summary>
        public void StopListening()
        {
            __TcpPacketGateway.DataReceived -= TcpPacketGateway_DataReceived;

            __TcpPacketGateway.Stop();
        } // End method StopListening

        /// <summary>
        /// Ping to server
        /// </summary>
        /// <param name="b">byte to send to remote side</param>
        /// <returns>answer from server</returns>
        public static byte Ping(byte b)
        {
            byte[] replyMassage;

            // This method is static, so it reaches the lock through the singleton and shares the
            // send-receive channel with Send. Only the first byte of the reply is returned.
            lock (__Instance.__SendReceiveLockObject)
            {
                replyMassage = __TcpPacketGateway.Send(new byte[] { b });
            }

            return replyMassage[0];
        }

        /// <summary>
        /// Serialize DataPacket, Send it notify channel, Do not waiting for answer.
        /// </summary>
        public void Notify(DataPacket dataPacket)
        {
            if (dataPacket == null)
            {
                throw new ArgumentNullException("dataPacket");
            }

            BinaryDataFormatter binaryDataFormatter = new BinaryDataFormatter();

            // Serialize message object to transmit to remote side of program.
            Byte[] content = binaryDataFormatter.Serialize(dataPacket);

            lock (__NotifyLockObject)
            {
                __TcpPacketGateway.Notify(content);
            }
        }

        /// <summary>
        /// Raw bytes go to the gateway without passing through BinaryDataFormatter. This uses the
        /// same lock and channel as Send.
        /// </summary>
        public byte[] SendQuickCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            // Receive data from remote side of program.
            Byte[] replayMessage;

            lock (__SendReceiveLockObject)
            {
                replayMessage = __TcpPacketGateway.Send(byteData);
            }

            return replayMessage;
        }

        public byte[] SendQuickCommand(byte[] byteData, int timeout)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            // Receive data from remote side of program.
            Byte[] replayMessage;

            lock (__SendReceiveLockObject)
            {
                replayMessage = __TcpPacketGateway.Send(byteData, timeout);
            }

            return replayMessage;
        }

        public byte[] SendQuickCommandB(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            // Receive data from remote side of program.
            Byte[] replayMessage;

            // Uses its own lock and the gateway's SendLarge, so it does not wait on the main
            // send-receive channel.
            lock (__SendReceiveLockObjectB)
            {
                replayMessage = __TcpPacketGateway.SendLarge(byteData);
            }

            return replayMessage;
        }

        public byte[] SendQuickCommandToGPIO(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            // Receive data from remote side of program.
            Byte[] replayMessage;

            // Shares the GPIO lock with SendToGPIO, so raw and packet GPIO calls are serialised
            // together.
            lock (__GPIOLockObject)
            {
                replayMessage = __TcpPacketGateway.SendToGPIO(byteData);
            }

            return replayMessage;
        }

        /// <summary>
        /// Send data, Do not waiting for answer.
        /// </summary>
        public void SendQuickCommandWithoutAnswer(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            lock (__SendReceiveLockObject)
            {
                __TcpPacketGateway.SendWithoutAnswer(byteData);
            }
        }

        public void ConnectToServer()
        {
            __TcpPacketGateway.ConnectToServer();
        } // End method ConnectToServer()

        public void ConnectToInformationPort()
        {
            __TcpPacketGateway.ConnectToInformationSocket();
        } // End method ConnectToInformationPort()

        public void ConnectToLargePortIfNeeded()
        {
            // Connects and starts listening only when the large socket is not working. Listening
            // starts after the connection is made.
            if (!__TcpPacketGateway.IsLargeSocketWorking())
            {
                __TcpPacketGateway.ConnectToLargeSocket();
                __TcpPacketGateway.ListenLargeSocket();
            }
        }

        /// <summary>
        /// Calls __TcpPacketGateway.StopConnectionAttempt() method and stop connection attempt.
        /// </summary>
        internal void StopConnectionAttempt()
        {
            __TcpPacketGateway.StopConnectionAttempt();
        }

        private void TcpPacketGateway_DataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null payload is rejected before any dispatch.
            if (e.ByteData == null)
            {
                throw new ArgumentNullException("e.ByteData");
            }

            // the message from host
            if (e.IsNotification)
            {
                BinaryDataFormatter binaryDataFormatter = new BinaryDataFormatter();

                DataPacket dataPacket = binaryDataFormatter.Deserialize(e.ByteData, e.DataLength);

                // The event is raised only when it has subscribers. Otherwise the packet is
                // dropped after deserialization.
                if (NotificationReceived != null)
                {
                    NotificationReceived(this, new CommandReceivedEventArgs(dataPacket));
                }
            }
            else
            {
                if (LargeDataReceived != null)
                {
                    LargeDataReceived(this, e);
                }
            }
        } // End event TcpPacketGateway_DataReceived
    }
}
