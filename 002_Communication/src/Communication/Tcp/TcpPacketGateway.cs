/*
 * Runs a blocking, framed TCP client against one server host over up to five channels (GPIO,
 * send/receive, large, notify, information), each with its own socket, header buffer and data
 * buffer. Every message is a header holding the payload length and a one-byte checksum, followed
 * by the payload; answers are read the same way and their checksum is verified. ConnectToServer,
 * ConnectToLargeSocket or ConnectToInformationSocket must open a channel before anything is sent
 * on it. The notify and large channels can be read by background ListenThreadJob instances that
 * raise DataReceived for each packet, and Stop ends those jobs before closing the sockets.
 */
using System;
using System.Net.Sockets;

namespace Communication.Tcp
{
  internal class TcpPacketGateway
  {
    #region Constants
    /// <summary>
    /// Префикс, который добавляется к каждой порождаемой сообщению в лог
    /// </summary>
    protected const string LOG_MESSAGE_PREFIX = "[Communication] ";
    protected const int RECEIVE_TIMEOUT = 600000000;
    protected const int SEND_TIMEOUT = 5 * 60 * 1000;//5 Minutes
    protected const int GPIO_RECEIVE_TIMEOUT = 45 * 1000;//45 Seconds

    #endregion

    #region Members

    #region Readonly
    protected readonly string __ServerHost;
    private readonly ushort __GPIOPort;
    protected readonly ushort __SendReceivePort;
    protected readonly ushort __LargePort;
    private readonly ushort __NotifyPort;
    private readonly ushort __InformationPort;

    protected ListenThreadJob __ListenNotifyThreadJob;
    protected ListenThreadJob __ListenLargeThreadJob;
    
    /// <summary>
    /// One header buffer and one data buffer per channel, shared by every call on that channel; a
    /// data buffer's length caps the payload ReceiveData accepts and the chunk size SendData uses.
    /// </summary>
    protected readonly byte[] __SendReceiveHeader;
    protected readonly byte[] __LargeHeader;
    private readonly byte[] __NotifyHeader;
    private readonly byte[] __GPIOHeader;
    private readonly byte[] __InformationHeader;
    protected readonly byte[] __SendReceiveData;
    protected readonly byte[] __LargeData;
    private readonly byte[] __NotifyData;
    private readonly byte[] __GPIOData;
    private readonly byte[] __InformationData;
    
    #endregion

    /// <summary>
    /// Set true by ConnectToServer after the send/receive socket connects and false when
    /// DisconnectSocket closes that socket; IsConnected requires it.
    /// </summary>
    protected bool __IsSendReceiveSocketConnected;
    protected Socket __SendReceiveSocket;
    protected Socket __LargeSocket;
    private Socket __NotifySocket;
    private Socket __GPIOSocket;
    private Socket __InformationSocket;
    /// <summary>
    /// Set only in the constructor, to true; it gates connecting and listening on the notify
    /// channel.
    /// </summary>
    private readonly bool __CreateNotificationConnection;
    /// <summary>
    /// Holds the socket while Connect blocks so StopConnectionAttempt can close it from another
    /// thread; cleared after a successful connect.
    /// </summary>
    protected Socket __ConnectionAttemptSocket;

    protected System.Collections.Generic.Dictionary<Socket, byte[]> __SocketToDataBufferMap;

    #endregion

    #region Events

    /// <summary>
    /// Событие порожденное приходом новой нотификации
    /// </summary>
    public event DataReceivedEventHandler DataReceived;
    
    #endregion

    #region Constructor
    /// <summary>
    /// A null or empty host throws ArgumentException; a zero port is replaced by its default, and
    /// the large and information ports are always the defaults.
    /// </summary>
    internal TcpPacketGateway(string host, ushort gpioPort, ushort sendReceivePort, ushort notifyPort)
    {
      if (string.IsNullOrEmpty(host))
      {
        throw new ArgumentException(null, "host");
      }
      __CreateNotificationConnection = true;
      if (gpioPort == 0)
      {
        gpioPort = CommunicationConstants.DEFAULT_GPIO_PORT;
      }
      if (sendReceivePort == 0)
      {
        sendReceivePort = CommunicationConstants.DEFAULT_SEND_RECEIVE_PORT;
      }
      if (notifyPort == 0)
      {
        notifyPort = CommunicationConstants.DEFAULT_NOTIFY_PORT;
      }

      __ServerHost = host;
      __GPIOPort = gpioPort;
      __SendReceivePort = sendReceivePort;
      __LargePort = CommunicationConstants.DEFAULT_LARGE_PORT;
      __NotifyPort = notifyPort;
      __InformationPort = CommunicationConstants.DEFAULT_INFORMATION_PORT;

      __SocketToDataBufferMap = new System.Collections.Generic.Dictionary<Socket, byte[]>();

      __GPIOHeader = new byte[TcpPacketHeader.Size];
      __SendReceiveHeader = new byte[TcpPacketHeader.Size];
      __LargeHeader = new byte[TcpPacketHeader.Size];
      __NotifyHeader = new byte[TcpPacketHeader.Size];
      __InformationHeader = new byte[TcpPacketHeader.Size];

      // 2048 * 1024 + 1000 = 2,098,152 bytes, which becomes the largest payload ReceiveData
      // accepts on any channel.
      const int defaultBufferLength = 2048 * 1024 + 1000;

      __GPIOData = new byte[defaultBufferLength];
      __SendReceiveData = new byte[defaultBufferLength];
      __LargeData = new byte[defaultBufferLength];
      __NotifyData = new byte[defaultBufferLength];
      __InformationData = new byte[defaultBufferLength];

      return;
    }
    #endregion

    #region Properties
    /// <summary>
    /// Counts only the send/receive and GPIO sockets plus the connected flag; the notify, large and
    /// information sockets do not affect it.
    /// </summary>
    internal bool IsConnected
    {
      get
      {
        bool result = __SendReceiveSocket != null && __SendReceiveSocket.Connected && __GPIOSocket != null &&
                      __GPIOSocket.Connected && __IsSendReceiveSocketConnected;
        return result;
      }
    }

    #region ServerHost
    internal string ServerHost
    {
      get { return __ServerHost; }
    }
    #endregion
    #endregion

    #region Methods
  
    #region Utils
    /// <summary>
    /// Allocates a buffer for a socket on first request and returns the same one afterwards, so
    /// bufferSize matters only on that first call.
    /// </summary>
    private byte[] GetDataBuffer(Socket socket, int bufferSize)
    {
      byte[] dataBuffer;

      __SocketToDataBufferMap.TryGetValue(socket, out dataBuffer);
      if (dataBuffer == null)
      {
        dataBuffer = new byte[bufferSize];
        __SocketToDataBufferMap[socket] = dataBuffer;
      }

      return dataBuffer;
    }

    /// <summary>
    /// Writes the payload length through BitConverter (platform byte order) into the first four
    /// header bytes and the one-byte simple sum into the next byte; ReceiveHeader decodes the same
    /// layout.
    /// </summary>
    private void CreateHeader(byte[] data, byte[] headerBuffer)
    {
      byte computedCrc32 = Crc32Calculator.ProcessSimpleSum(data);
      byte[] sizeBytes = BitConverter.GetBytes(data.Length);
      Array.Copy(sizeBytes, 0, headerBuffer, 0, sizeBytes.Length);
      headerBuffer[sizeBytes.Length] = computedCrc32;
    }

    private void SendHeader(Socket socket, byte[] headerBuffer, byte[] data)
    {
      if (socket == null)
      {
        throw new ArgumentNullException("socket");
      }

      // An unconnected socket is skipped without error; SendData does the same, so the failure
      // only surfaces when the answer is read.
      if (!socket.Connected)
        return;

      CreateHeader(data, headerBuffer);

      try
      {
        socket.Send(headerBuffer, headerBuffer.Length, SocketFlags.None);
      }
      catch (SocketException ex)
      {
        throw new Common.ServerConnectionLostException(ex.Message);
      }
      catch (TcpCommunicationException ex)
      {
        throw new Common.ServerConnectionLostException(ex.Message);
      }
    }

    /// <summary>
    /// The header must arrive in a single Receive call; a short read fails the size check with
    /// TcpCommunicationException, and a receive timeout surfaces as SocketException because only
    /// IOException is caught.
    /// </summary>
    private TcpPacketHeader ReceiveHeader(Socket socket, byte[] headerBuffer)
    {
      if (socket == null)
      {
        throw new ArgumentNullException("socket");
      }

      TcpPacketHeader headerToReceive = TcpPacketHeader.Empty;
      int size = TcpPacketHeader.Size;

      try
      {
        int readBytes = 0;

        // Reads of one to four bytes are answered with a single byte 5; a one-byte read loops to
        // read again, while two to four bytes leave the loop and are held to the size check. A
        // zero-byte read means the peer closed the connection.
        while (readBytes <= 1)
        {
          CheckSocketConnection(socket);
          readBytes = socket.Receive(headerBuffer, size, SocketFlags.None);
          if (readBytes < 5 && readBytes > 0)
            socket.Send(new byte[] { 5 }); //ack message, ignore it
          else if (readBytes == 0)
            throw new Common.ServerConnectionLostException("Socket with port " + ((System.Net.IPEndPoint)socket.RemoteEndPoint).Port + " lost connection");
        }
        if (readBytes != size)
        {
          throw new TcpCommunicationException("readBytes != size");
        }

        // Mirrors CreateHeader: the first four bytes give the payload length and the fifth byte
        // the checksum.
        var lengthBytes = new byte[sizeof(int)];
        Array.Copy(headerBuffer, 0, lengthBytes, 0, lengthBytes.Length);
        int dataLength = BitConverter.ToInt32(lengthBytes, 0);
        byte crc32 = headerBuffer[lengthBytes.Length];

        headerToReceive = new TcpPacketHeader(dataLength, crc32);

      }
      catch (System.IO.IOException ex)
      {
        throw new Common.ServerConnectionLostException(ex.Message);
      }

      return headerToReceive;
    }

    /// <summary>
    /// The information socket is exempt because it is connected separately and IsConnected does not
    /// include it, so a dropped main channel does not stop an information exchange.
    /// </summary>
    protected virtual void CheckSocketConnection(Socket socket)
    {
      if (!IsConnected && socket != __InformationSocket)
      {
        throw new Common.ServerConnectionLostException("Server connection was lost");
      }
    }

    private void SendData(Socket socket, byte[] dataBuffer, byte[] data)
    {
      if (socket == null)
      {
        throw new ArgumentNullException("socket");
      }

      if (!socket.Connected)
        return;

      try
      {
        int sentBytes = 0;

        // Sends in chunks no larger than the data buffer; a 5,000,000-byte payload with the
        // 2,098,152-byte buffer goes out as 2,098,152 + 2,098,152 + 803,696 bytes. An empty
        // payload makes one zero-length Send.
        do
        {
          int sourceLength = data.Length - sentBytes;
          int targetLength = sourceLength > dataBuffer.Length ? dataBuffer.Length : sourceLength;

          socket.Send(data, sentBytes, targetLength, SocketFlags.None);

          sentBytes += targetLength;
          if (sentBytes > data.Length)
          {
            throw new TcpCommunicationException("sentBytes > __LastHeaderLength");
          }
        }
        while (sentBytes < data.Length);
      }
      catch (System.IO.IOException ex)
      {
        throw new Common.ServerConnectionLostException(ex.Message);
      }
    }

    private byte[] ReceiveData(Socket socket, byte[] dataBuffer, TcpPacketHeader header)
    {
      if (TcpPacketHeader.Empty.Equals(header))
      {
        throw new ArgumentNullException("header");
      }
      if (socket == null)
      {
        throw new ArgumentNullException("socket");
      }
      // Lengths outside 0..buffer length are treated as a broken stream rather than allocated, so
      // a corrupt header cannot request a huge array.
      if (header.Length < 0 || header.Length > dataBuffer.Length)
      {
        throw new Common.ServerConnectionLostException("Invalid packet length " + header.Length);
      }

      int readBytes = 0;

      // A fresh array per packet means the caller owns the result and later packets on the channel
      // cannot overwrite it.
      var byteData = new byte[header.Length];

      do
      {
        CheckSocketConnection(socket);

        var sourceLength = header.Length - readBytes;
        var targetLength = sourceLength > dataBuffer.Length ? dataBuffer.Length : sourceLength;

        // Receive may return fewer bytes than asked, so the loop advances the offset by the actual
        // count until the whole payload is in; zero bytes means the peer closed.
        var receivedBytes = socket.Receive(byteData, readBytes, targetLength, SocketFlags.None);
        if (receivedBytes == 0)
          throw new Common.ServerConnectionLostException("Socket with port " + ((System.Net.IPEndPoint)socket.RemoteEndPoint).Port + " lost connection");
        readBytes += receivedBytes;
      }
      while (readBytes < header.Length);

      if (readBytes != header.Length)
      {
        throw new TcpCommunicationException("Reading bytes error");
      }

      return byteData;
    }

    /// <summary>
    /// Entry point of the listener jobs: notify and large sockets are read with event raising, and
    /// any other socket makes the job end at once.
    /// </summary>
    private void ListenInternalVoid(Socket socket)
    {
      if (socket == __NotifySocket && __CreateNotificationConnection)
      {
        ListenInternal(__NotifySocket, __NotifyHeader, __NotifyData, true);
      }
      else if (socket == __LargeSocket)
      {
        ListenInternal(__LargeSocket, __LargeHeader, __LargeData, true);
      }
    }

    /// <summary>
    /// Reads one packet at a time: a header (retried while it equals TcpPacketHeader.Empty), the
    /// payload, then the checksum. With raiseEvent false or no DataReceived handler it returns
    /// after the first packet, which WaitForAnswer relies on; otherwise it raises the event and
    /// loops until an exception ends it. CheckAcceptedData's TcpCommunicationException is not
    /// caught here.
    /// </summary>
    private byte[] ListenInternal(Socket socket, byte[] headerBuffer, byte[] dataBuffer, bool raiseEvent)
    {
      byte[] result = null;
      try
      {
        TcpPacketHeader header = TcpPacketHeader.Empty;
        while (true)
        {
          while (TcpPacketHeader.Empty.Equals(header))
          {
            header = ReceiveHeader(socket, headerBuffer);
          }

          result = ReceiveData(socket, dataBuffer, header);
          CheckAcceptedData(result, header);

          if (!raiseEvent || DataReceived == null)
          {
            break;
          }

          bool isNotify = socket == __NotifySocket;
          DataReceived(result, new DataReceivedEventArgs(result, header.Length, isNotify));
          header = TcpPacketHeader.Empty;
        }
      }
      catch (SocketException ex)
      {
        //сокет отрублен - выходим без каких либо сообщений.
        throw new Common.ServerConnectionLostException(ex.Message, ex);
      }

      return result;
    }
    #endregion

    #region Sockets Communication

    /// <summary>
    /// Closes only a connected socket and logs rather than throws a SocketException; the field
    /// still references the closed socket, so Connected checks read false afterwards.
    /// </summary>
    protected void DisconnectSocket(Socket socket)
    {
      try
      {
        if (socket != null && socket.Connected)
        {
          if (socket == __SendReceiveSocket)
          {
            __IsSendReceiveSocketConnected = false;
          }
          socket.Close();
          socket = null;
        }
      }
      catch (SocketException ex)
      {
        Logger.Log.WriteLine("TcpPacketGateway", Logger.LogSeverity.Error, LOG_MESSAGE_PREFIX + ex.Message);
      }
    }

    /// <summary>
    /// Assigns the new socket through the ref parameter before connecting, so the caller's field
    /// holds it even if Connect fails. The host must be an IP literal, because a name fails
    /// TryParse and throws TcpCommunicationException.
    /// </summary>
    protected void ConnectSocket(ref Socket socket, ushort port)
    {
      if (socket != null && socket.Connected)
      {
        socket.Disconnect(true);
      }

      try
      {
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                   {
                     ExclusiveAddressUse = false,
                     DontFragment = true,
                     NoDelay = true,
                     ReceiveBufferSize = 2099152,
                     SendBufferSize = 2099152,
                     LingerState = new LingerOption(true, 1),
                     SendTimeout = SEND_TIMEOUT
                   };

        System.Net.IPAddress ipAddress;
        System.Net.IPAddress.TryParse(__ServerHost, out ipAddress);
        if (ipAddress == null)
        {
          throw new TcpCommunicationException("Unable to parse host IP");
        }
        System.Net.IPEndPoint remoteEndPoint = new System.Net.IPEndPoint(ipAddress, port);

        __ConnectionAttemptSocket = socket;
        socket.Connect(remoteEndPoint);
      }
      catch (SocketException ex)
      {
        throw new TcpCommunicationException("Unable to connect to the server: " + ex.Message);
      }

      __ConnectionAttemptSocket = null;
    }
    #endregion

    /// <summary>
    /// Проверяет данные на ошибки (Сравнивает контрольную сумму данных в header с контрольной сумммой data)
    /// </summary>
    /// <param name="byteData">Данные</param>
    /// <param name="header">Контрольные суммы</param>
    protected void CheckAcceptedData(byte[] byteData, TcpPacketHeader header)
    {
      byte computedCrc32 = Crc32Calculator.ProcessSimpleSum(byteData);
      if (computedCrc32 != header.Crc32)
      {
        throw new TcpCommunicationException("computedCrc32 != header.Crc32");
      }
    }
    #region Public methods

    /// <summary>
    /// Needs a DataReceived handler and a notify socket opened by ConnectToServer; a running job is
    /// stopped first, ignoring errors, so at most one notify listener is active.
    /// </summary>
    internal void ListenNotifySocket()
    {
      if (DataReceived == null)
      {
        throw new TcpCommunicationException("DataReceived() is null");
      }

      if (__ListenNotifyThreadJob != null && __ListenNotifyThreadJob.State != Common.ManageableThreadJobState.Stopped)
      {
        try
        {
          __ListenNotifyThreadJob.Stop();
        }
        catch (System.Exception)
        {
        }
      }

      if (__NotifySocket != null && __CreateNotificationConnection)
      {
        __ListenNotifyThreadJob = new ListenThreadJob(this, __NotifySocket);
        __ListenNotifyThreadJob.Start();
      }
    }

    /// <summary>
    /// Прослушивает LargeSocket
    /// </summary>
    internal void ListenLargeSocket()
    {
      // With no DataReceived handler the new job reads a single packet and ends, because
      // ListenInternal breaks when no handler is attached.
      if (__ListenLargeThreadJob != null && __ListenLargeThreadJob.State != Common.ManageableThreadJobState.Stopped)
      {
        try
        {
          __ListenLargeThreadJob.Stop();
        }
        catch (System.Exception)
        {
        }
      }

      if (__LargeSocket != null)
      {
        __ListenLargeThreadJob = new ListenThreadJob(this, __LargeSocket);
        __ListenLargeThreadJob.Start();
      }
    }

    /// <summary>
    /// Request/response on the send/receive channel with no locking here; two concurrent callers
    /// could interleave, which the single-channel subclass prevents with a lock.
    /// </summary>
    internal virtual byte[] Send(byte[] byteData)
    {
      if (byteData == null)
      {
        throw new ArgumentNullException("byteData");
      }

      SendWithoutAnswer(byteData);
      byte[] result = WaitForAnswer(__SendReceiveSocket);

      return result;
    }

    internal virtual byte[] Send(byte[] byteData, int timeout)
    {
      if (byteData == null)
      {
        throw new ArgumentNullException("byteData");
      }

      SendWithoutAnswer(byteData);

      // The socket's timeout is swapped only for this answer and restored in finally even when the
      // wait throws; for example, Send(data, 5000) waits up to 5 seconds, then restores
      // RECEIVE_TIMEOUT.
      int currentTimeout = __SendReceiveSocket.ReceiveTimeout;
      __SendReceiveSocket.ReceiveTimeout = timeout;

      byte[] result = null;

      try
      {
        result = WaitForAnswer(__SendReceiveSocket);
      }
      finally
      {
        __SendReceiveSocket.ReceiveTimeout = currentTimeout;
      }

      return result;
    }

    internal virtual byte[] SendLarge(byte[] byteData)
    {
      if (byteData == null)
      {
        throw new ArgumentNullException("byteData");
      }

      SendHeader(__LargeSocket, __LargeHeader, byteData);
      SendData(__LargeSocket, __LargeData, byteData);
      byte[] result = WaitForAnswer(__LargeSocket);

      return result;
    }
    /// <summary>
    /// One exchange per connection: ConnectToInformationSocket must run first, and the socket is
    /// closed after the answer arrives.
    /// </summary>
    internal virtual byte[] SendInformation(byte[] byteData)
    {
      if (byteData == null)
      {
        throw new ArgumentNullException("byteData");
      }

      SendHeader(__InformationSocket, __InformationHeader, byteData);
      SendData(__InformationSocket, __InformationData, byteData);
      byte[] result = WaitForAnswer(__InformationSocket);

      DisconnectSocket(__InformationSocket);

      return result;
    }

    /// <summary>
    /// Answers on this channel are subject to the 45-second GPIO receive timeout set in
    /// ConnectToServer.
    /// </summary>
    internal virtual byte[] SendToGPIO(byte[] byteData)
    {
      if (byteData == null)
      {
        throw new ArgumentNullException("byteData");
      }

      SendHeader(__GPIOSocket, __GPIOHeader, byteData);
      SendData(__GPIOSocket, __GPIOData, byteData);
      byte[] result = WaitForAnswer(__GPIOSocket);

      return result;
    }

    /// <summary>
    /// The reply is left unread on the socket, so a matching WaitForAnswer must follow before the
    /// next request; otherwise that request's read would receive this reply.
    /// </summary>
    internal virtual void SendWithoutAnswer(byte[] byteData)
    {
      if (byteData == null)
      {
        throw new ArgumentNullException("byteData");
      }

      SendHeader(__SendReceiveSocket, __SendReceiveHeader, byteData);
      SendData(__SendReceiveSocket, __SendReceiveData, byteData);

      return;
    }

    /// <summary>
    /// Отсоединяет сокеты. Останавливает прослушивание Notify канала
    /// </summary>
    internal virtual void Stop()
    {
      // Listener jobs are stopped before their sockets are closed; the information socket is not
      // closed here.
      if (__ListenNotifyThreadJob != null)
      {
        __ListenNotifyThreadJob.Stop();
      }
      __ListenNotifyThreadJob = null;

      if (__ListenLargeThreadJob != null)
      {
        __ListenLargeThreadJob.Stop();
      }
      __ListenLargeThreadJob = null;

      DisconnectSocket(__SendReceiveSocket);
      DisconnectSocket(__LargeSocket);
      DisconnectSocket(__NotifySocket);
      DisconnectSocket(__GPIOSocket);
    }

    internal virtual void Notify(byte[] byteData)
    {
      if (byteData == null)
      {
        throw new ArgumentNullException("byteData");
      }

      SendHeader(__NotifySocket, __NotifyHeader, byteData);
      SendData(__NotifySocket, __NotifyData, byteData);
    }

    /// <summary>
    /// Chooses the header and data buffers by comparing socket references with the channel fields;
    /// any other socket throws NotSupportedException. Exactly one packet is read and no event is
    /// raised.
    /// </summary>
    internal virtual byte[] WaitForAnswer(Socket socket)
    {
      if (socket == null)
      {
        throw new ArgumentNullException("socket");
      }

      byte[] headerBuffer;
      byte[] dataBuffer;

      if (socket == __SendReceiveSocket)
      {
        headerBuffer = __SendReceiveHeader;
        dataBuffer = __SendReceiveData;
      }
      else if (socket == __LargeSocket)
      {
        headerBuffer = __LargeHeader;
        dataBuffer = __LargeData;
      }
      else if (socket == __NotifySocket)
      {
        headerBuffer = __NotifyHeader;
        dataBuffer = __NotifyData;
      }
      else if (socket == __GPIOSocket)
      {
        headerBuffer = __GPIOHeader;
        dataBuffer = __GPIOData;
      }
      else if (socket == __InformationSocket)
      {
        headerBuffer = __InformationHeader;
        dataBuffer = __InformationData;
      }
      else
      {
        throw new NotSupportedException(socket.ToString());
      }

      byte[] result = ListenInternal(socket, headerBuffer, dataBuffer, false);

      return result;
    }

    /// <summary>
    /// Connects GPIO, then send/receive, then notify; the connected flag is set only after the
    /// send/receive socket is up.
    /// </summary>
    internal virtual void ConnectToServer()
    {
      ConnectSocket(ref __GPIOSocket, __GPIOPort);
      __GPIOSocket.ReceiveTimeout = GPIO_RECEIVE_TIMEOUT;
      ConnectSocket(ref __SendReceiveSocket, __SendReceivePort);
      __SendReceiveSocket.ReceiveTimeout = RECEIVE_TIMEOUT;
      __IsSendReceiveSocketConnected = true;
      if (__CreateNotificationConnection)
      {
        ConnectSocket(ref __NotifySocket, __NotifyPort);
      }
    }

    internal virtual void ConnectToInformationSocket()
    {
      ConnectSocket(ref __InformationSocket, __InformationPort);
      // Ten-second receive timeout for information answers.
      __InformationSocket.ReceiveTimeout = 10000;
    }

    /// <summary>
    /// True only when the large socket is connected and its listener job reports the Working state.
    /// </summary>
    internal bool IsLargeSocketWorking()
    {
      return __LargeSocket != null && __LargeSocket.Connected &&
             __ListenLargeThreadJob != null && __ListenLargeThreadJob.State == Common.ManageableThreadJobState.Working;
    }

    /// <summary>
    /// Separate from ConnectToServer; it must run before ListenLargeSocket or SendLarge use the
    /// large channel.
    /// </summary>
    internal void ConnectToLargeSocket()
    {
      ConnectSocket(ref __LargeSocket, __LargePort);
      __LargeSocket.ReceiveTimeout = RECEIVE_TIMEOUT;
    }

    /// <summary>
    /// Closes the socket of a connect in progress so a blocking ConnectSocket in another thread
    /// fails instead of waiting.
    /// </summary>
    internal void StopConnectionAttempt()
    {
      if (__ConnectionAttemptSocket != null)
      {
        __ConnectionAttemptSocket.Close();
      }
    }

    /// <summary>
    /// Запускает JobProcedure (прослушиваем канал) для конкретного сокета в отдельном потоке
    /// </summary>
    [Common.ManageableJobStopableAttribute]
    internal class ListenThreadJob : Common.ManagableThreadJob
    {
      private readonly TcpPacketGateway __Gateway;
      private readonly Socket __Socket;

      internal ListenThreadJob(TcpPacketGateway gateway, Socket socket)
      {
        if(gateway == null)
        {
          throw new ArgumentNullException("gateway");
        }
        if(socket == null)
        {
          throw new ArgumentNullException("socket");
        }

        __Gateway = gateway;
        __Socket = socket;
      }

      protected override void SetThreadName()
      {
        __TargetThread.Name = "Socket Listener: " + ((System.Net.IPEndPoint)__Socket.RemoteEndPoint).Port;
      }

      /// <summary>
      /// A ThreadAbortException from Stop is reset so the thread ends quietly, and a lost
      /// connection also just ends the job; other exceptions are not caught here.
      /// </summary>
      protected override void JobProc(Object Context)
      {
        try
        {
          __Gateway.ListenInternalVoid(__Socket);
        }
        catch (System.Threading.ThreadAbortException)
        {
          System.Threading.Thread.ResetAbort();
        }
        catch (Common.ServerConnectionLostException)
        {
        }

        return;
      }

      internal void Start()
      {
        Start(null);
      }

      /// <summary>
      /// Aborts the listening thread first, because it may be blocked in Receive, and then lets the
      /// base class update the job state.
      /// </summary>
      public override void Stop()
      {
        __TargetThread.Abort();
        base.Stop();
      }


    }
    #endregion
  #endregion

  }
}
