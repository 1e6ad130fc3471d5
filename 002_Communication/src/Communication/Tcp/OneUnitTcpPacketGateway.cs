/*
 * Narrows the gateway to one send/receive channel: Send calls are serialized by a lock, and the
 * GPIO, notify-send and information operations throw NotSupportedException. ConnectToServer opens
 * that channel and, if no monitor thread exists, starts a background thread. That thread opens its
 * own socket to a fixed notify port and exchanges one-byte probes every second. When a probe
 * fails, the monitor closes its socket and calls Stop, which closes the send/receive socket so
 * later calls see the connection as lost. The monitor also ends by itself once IsConnected turns
 * false.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace Communication.Tcp
{
  internal class OneUnitTcpPacketGateway : Communication.Tcp.TcpPacketGateway
  {
    /// <summary>
    /// Milliseconds, used both as the pause between probes and as the wait for each connect, send
    /// and receive step of the monitor.
    /// </summary>
    private const int MONITOR_TIMEOUT = 1000;
    private readonly Object __SendReceiveLockObject;
    private Thread __ConnectionMonitoring;

    /// <summary>
    /// Passes zero for the GPIO and notify ports, so the base constructor substitutes its default
    /// ports for them.
    /// </summary>
    internal OneUnitTcpPacketGateway(string host, ushort port)
        : base(host,0, port, 0)
    {
      __SendReceiveLockObject = new Object();
    }
    
    /// <summary>
    /// Looks only at the send/receive socket; it hides the base property, which also requires a
    /// connected GPIO socket that this class never opens.
    /// </summary>
    internal bool IsConnected
    {
      get
      {
        return __SendReceiveSocket != null && __SendReceiveSocket.Connected;
      }
    }

    private void SendWithoutAnswer(byte[] byteData)
    {
      base.SendWithoutAnswer(byteData);
    }

    private byte[] WaitForAnswer(Socket socket)
    {
      return base.WaitForAnswer(socket);
    }

    private static void StartConnectionMonitoring(OneUnitTcpPacketGateway gw, string host, int port, int timeout)
    {
      gw.__ConnectionMonitoring =
        new Thread(()=>
                     {
                       Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                       ManualResetEvent waiter = new ManualResetEvent(false);
                       AsyncCallback callback = (x) => { waiter.Set(); return; };

                       socket.NoDelay = true;
                       socket.SendTimeout = timeout;
                       socket.ReceiveTimeout = timeout;
                       try
                       {
                         waiter.Reset();
                         socket.BeginConnect(host, port, callback, socket);
                         if(!waiter.WaitOne(timeout))
                           throw new Common.ServerConnectionLostException();
                         // Each probe sends a random byte in 0..119 and expects the server to send
                         // it back increased by one; for example, sending 41 requires 42, and the
                         // upper bound keeps rnd + 1 within a byte.
                         while (gw.IsConnected)
                         {
                           System.Threading.Thread.Sleep(timeout);
                           byte rnd = (byte)Common.Helper.GetRandom().Next(120);
                           byte[] data = new byte[]{rnd};
                           waiter.Reset();
                           socket.BeginSend(data, 0, 1, SocketFlags.None, callback, socket);
                           if(!waiter.WaitOne(timeout))
                              throw new Common.ServerConnectionLostException();
                           waiter.Reset();
                           socket.BeginReceive(data, 0, 1, SocketFlags.None, callback, socket);
                           if(!waiter.WaitOne(timeout) || data[0] != rnd + 1)
                             throw new Common.ServerConnectionLostException();
                         }
                       }
                       catch
                       {
                         // Any failure, whether a timeout, a wrong echo or a socket error, tears
                         // down the gateway through Stop, and clearing the field lets the next
                         // ConnectToServer start a new monitor.
                         socket.Close();
                         gw.Stop();
                         gw.__ConnectionMonitoring = null;
                         return;
                       }
                       gw.DisconnectSocket(socket);
                       gw.__ConnectionMonitoring = null;
                     }
        );
      gw.__ConnectionMonitoring.IsBackground = true;
      gw.__ConnectionMonitoring.Name = "Connection Monitor to " + host + ":" + port;
      gw.__ConnectionMonitoring.Start();
    }

    /// <summary>
    /// Replaces the base check, which would fail here because it needs the GPIO socket and the
    /// connected flag that this ConnectToServer never sets; only the socket being read must be
    /// connected.
    /// </summary>
    protected override void CheckSocketConnection(Socket socket)
    {
      if(socket == null || !socket.Connected)
        throw new Common.ServerConnectionLostException("Socket connection lost");
    }

    internal bool Disconnect()
    {
      DisconnectSocket(__SendReceiveSocket);
      return true;

    }

    #region Methods

    #region Public methods
    /// <summary>
    /// Holding the lock across both the request and the awaited answer keeps concurrent callers
    /// from interleaving packets or reading each other's replies.
    /// </summary>
    internal override byte[] Send(byte[] byteData)
    {
      bool lockTaken = false;
      byte[] result;
      try
      {
        System.Threading.Monitor.Enter(__SendReceiveLockObject, ref lockTaken);
        result = base.Send(byteData);
      }
      finally
      {
        if(lockTaken)
          System.Threading.Monitor.Exit(__SendReceiveLockObject);
      }
      return result;
    }

    /// <summary>
    /// Opens only the send/receive channel; an already connected socket is disconnected and
    /// replaced by ConnectSocket.
    /// </summary>
    internal override void ConnectToServer()
    {
      ConnectSocket(ref __SendReceiveSocket, __SendReceivePort);
      __SendReceiveSocket.ReceiveTimeout = RECEIVE_TIMEOUT;
      if (__ConnectionMonitoring == null)
      {
        StartConnectionMonitoring(this, __ServerHost, CommunicationConstants.COSSACK_NOTIFY_PORT, MONITOR_TIMEOUT);
      }

    }

    /// <summary>
    /// Unlike the base Stop, leaves the large-channel listener and socket untouched and closes only
    /// the send/receive socket.
    /// </summary>
    internal override void Stop()
    {
      if (__ListenNotifyThreadJob != null)
      {
        __ListenNotifyThreadJob.Stop();
      }
      __ListenNotifyThreadJob = null;
      DisconnectSocket(__SendReceiveSocket);
    }

    internal override void ConnectToInformationSocket()
    {
      throw new NotSupportedException();
    }

    internal override void Notify(byte[] byteData)
    {
      throw new NotSupportedException();
    }

    internal override byte[] SendInformation(byte[] byteData)
    {
      throw new NotSupportedException();
    }

    internal override byte[] SendToGPIO(byte[] byteData)
    {
      throw new NotSupportedException();
    }
    #endregion

    #endregion
  }
}
