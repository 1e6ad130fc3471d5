/*
 * Turns CommandPacket objects into TcpPacketManager traffic and back: outgoing commands are
 * converted with a CommandPacketAdapter, sent, and the reply is converted again, with a reply
 * flagged as an exception raised as a CommunicationException. Incoming notifications and
 * large-data blocks arrive as events on the shared manager and go to the handlers set through
 * SetNotificationHandler and SetLargeDataHandler. The constructor initializes the manager for a
 * host, ConnectToServer connects, starts listening and links the events, and Stop unlinks them and
 * stops listening. Quick commands pass byte arrays straight through without conversion.
 */
using System;
using Communication.Tcp;

namespace Communication
{
	public class CommandPacketRouter
	{
		#region Variables

		/// <summary>
		/// Gets each converted notification; while it is null, incoming notifications are converted
		/// and then dropped.
		/// </summary>
		private IServerNotificationHandler __NotificationHandler;
		/// <summary>
		/// Gets each decoded large-data packet; while it is null, such packets are decoded and then
		/// dropped.
		/// </summary>
		private IServerNotificationHandler __LargeDataHandler;

		/// <summary>
		/// Decodes the raw bytes of large-data events in RouteLargeData; created once in the
		/// constructor.
		/// </summary>
		private QuickCommandSerializer __Serializer;

		#endregion

		public CommandPacketRouter(
				string host)
				
		{
			// The host is checked before the manager is touched, so a bad argument leaves any
			// earlier initialization in place.
			if (String.IsNullOrEmpty(host))
			{
				throw new ArgumentException(
						"Null or empty host names not allowed!", 
						"host");
			}

			try
			{
				__Serializer = new QuickCommandSerializer();

				// Every other member goes through TcpPacketManager.Instance or the manager's
				// static members after this call.
				TcpPacketManager.Initialize(
						host, 
			  	0,        
				  0,        
			  	0);  
			}
			catch (TcpCommunicationException ex) 
			{
				// Only the message is carried over; the TCP exception is not attached as the inner
				// exception.
				throw new CommunicationException(ex.Message);
			}
		}

		public bool IsConnected
		{
			get
			{
				return TcpPacketManager.Instance.IsConnected;
			}
		}

		public string CurrentIP
		{
			get
			{
				return TcpPacketManager.Instance.CurrentIP;
			}
			internal set
			{
				if (String.IsNullOrEmpty(value))
				{
					throw new ArgumentException(
							"Null or empty host names not allowed!", 
							"value");
				}
				// A live connection is stopped first, which also unlinks the event handlers;
				// ConnectToServer must be called again to reconnect and relink them.
				if (this.IsConnected)
				{
					this.Stop();
				}
				
				TcpPacketManager.Initialize(
						value, 
			  	0,        
				  0,        
			  	0);  
			}
		}

		private void LinkServerEventHandlers()
		{
			TcpPacketManager.Instance.NotificationReceived += 
					new CommandReceivedEventHandler(this.RouteNotification);
			TcpPacketManager.Instance.LargeDataReceived +=
					new DataReceivedEventHandler(this.RouteLargeData);
		}

		/// <summary>
		/// The handler's answer, if any, goes back to the server through Notify without waiting for
		/// a reply; a null answer sends nothing.
		/// </summary>
		private void RouteNotification(object sender, CommandReceivedEventArgs e)
		{
			CommandPacketAdapter adapter = new CommandPacketAdapter();

			CommandPacket commandPacket = adapter.TransformToCommandPacket(e.DataPacket);
			
			if (__NotificationHandler != null)
			{
				CommandPacket answer= __NotificationHandler.Route(commandPacket);

				if (answer != null)
				{
					this.Notify(answer);
				}
			}
		}

		private void RouteLargeData(object sender, DataReceivedEventArgs e)
		{
			// Large data is decoded from the event's bytes and length by the serializer, not by
			// the adapter, and the handler's return value is ignored.
			CommandPacket commandPacket = __Serializer.TransformBytesToSendLargeDataCommand(e.ByteData, e.DataLength);

			if (__LargeDataHandler != null)
			{
				__LargeDataHandler.Route(commandPacket);
			}
		}

		/// <summary>
		/// Called only from GetInformation, whose catch-all block hides the CommunicationException
		/// raised here.
		/// </summary>
		private void ConnectToInformationPort()
		{
			try 
			{
				TcpPacketManager.Instance.ConnectToInformationPort();
			}
			catch (TcpCommunicationException ex) 
			{
				throw new CommunicationException(ex.Message);
			}
		}

		public void SetNotificationHandler(IServerNotificationHandler notificationHandler)
		{
			if (notificationHandler == null)
			{
				throw new ArgumentNullException("notificationHandler");
			}

			__NotificationHandler = notificationHandler;
		}

		public void SetLargeDataHandler(IServerNotificationHandler largeDataHandler)
		{
			if (largeDataHandler == null)
			{
				throw new ArgumentNullException("largeDataHandler");
			}

			__LargeDataHandler = largeDataHandler;
		}

		public CommandPacket Send(CommandPacket command)
		{
			CommandPacketAdapter adapter = new CommandPacketAdapter();

			DataPacket inDataPacket = adapter.TransformToDataPacket(command);
			DataPacket outDataPacket = null;

			try
			{
				// On any failure the command name and the error message are logged, then the
				// original exception is rethrown with its stack trace.
				outDataPacket = TcpPacketManager.Instance.Send(inDataPacket);
			}
			catch(Exception ex)
			{
				Logger.Log.WriteLine("CommandPacketRouter", Logger.LogSeverity.Error, 
					command.CommandName);
				Logger.Log.WriteLine("CommandPacketRouter", Logger.LogSeverity.Error,
					ex.Message);
				throw;
			}

			CommandPacket answer = adapter.TransformToCommandPacket(outDataPacket);
			if (answer.IsException)
			{
				string exceptionMessage = "[DSEthernet] ";				
				// The message is the fixed prefix plus the first parameter when that is a string;
				// with no parameters, or a non-string first parameter, it is the prefix alone.
				if (answer.Parameters.Length > 0 && answer.Parameters[0] is string)
				{
					exceptionMessage += (string)answer.Parameters[0];
				}
								
				throw new CommunicationException(exceptionMessage);				
			}
			
			return answer;
		}

		/// <summary>
		/// Same conversion, logging and exception handling as Send, but the packet goes out through
		/// the manager's GPIO send.
		/// </summary>
		public CommandPacket SendToGPIO(CommandPacket command)
		{
			CommandPacketAdapter adapter = new CommandPacketAdapter();

			DataPacket inDataPacket = adapter.TransformToDataPacket(command);
			DataPacket outDataPacket = null;

			try
			{
				outDataPacket = TcpPacketManager.Instance.SendToGPIO(inDataPacket);
			}
			catch(Exception ex)
			{
				Logger.Log.WriteLine("CommandPacketRouter", Logger.LogSeverity.Error, 
					command.CommandName);
				Logger.Log.WriteLine("CommandPacketRouter", Logger.LogSeverity.Error,
					ex.Message);
				throw;
			}

			CommandPacket answer = adapter.TransformToCommandPacket(outDataPacket);
			if (answer.IsException)
			{
				string exceptionMessage = "[DSEthernet] ";				
				if (answer.Parameters.Length > 0 && answer.Parameters[0] is string)
				{
					exceptionMessage += (string)answer.Parameters[0];
				}
								
				throw new CommunicationException(exceptionMessage);				
			}
			
			return answer;
		}

		public byte[] SendQuickCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			// No adapter and no exception check: the reply bytes are returned as the manager gives
			// them.
			byte[] answer = TcpPacketManager.Instance.SendQuickCommand(byteData);
			
			return answer;
		}

		public byte[] SendQuickCommand(byte[] byteData, int timeout)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}
		
			byte[] answer = TcpPacketManager.Instance.SendQuickCommand(byteData, timeout);

			return answer;
		}

		public byte[] SendQuickCommandToGPIO(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			byte[] answer = TcpPacketManager.Instance.SendQuickCommandToGPIO(byteData);
			
			return answer;
		}

		public void SendQuickCommandWithoutAnswer(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			// Nothing is returned or awaited; only a null array is rejected here.
			TcpPacketManager.Instance.SendQuickCommandWithoutAnswer(byteData);
		}

		public void Notify(CommandPacket command)
		{
			CommandPacketAdapter adapter = new CommandPacketAdapter();

			DataPacket inDataPacket = adapter.TransformToDataPacket(command);

			TcpPacketManager.Instance.Notify(inDataPacket);
		}

		public byte Ping(byte b)
		{
			// Static call, so it does not go through the Instance property.
			return TcpPacketManager.Ping(b);
		}

		public void Stop()
		{
			// Handlers are removed before listening stops, so no event reaches this router during
			// shutdown.
			TcpPacketManager.Instance.NotificationReceived -= 
				new CommandReceivedEventHandler(this.RouteNotification);
			TcpPacketManager.Instance.LargeDataReceived -=
				new DataReceivedEventHandler(this.RouteLargeData);

			TcpPacketManager.Instance.StopListening();
		}

		public void ConnectToServer()
		{
			try 
			{
				// Connect, listen, then link handlers; if connecting or listening throws, the
				// handlers stay unlinked.
				TcpPacketManager.Instance.ConnectToServer();
				TcpPacketManager.Instance.Listen();

				this.LinkServerEventHandlers();
			}
			catch (TcpCommunicationException ex) 
			{
				throw new CommunicationException(ex.Message);
			}
		}

		public void StopConnectionAttempt()
		{
			TcpPacketManager.Instance.StopConnectionAttempt();
		}

		public CommandPacket GetInformation(CommandPacket command)
		{
			DataPacket answerDataPacket = null;

			CommandPacketAdapter adapter = new CommandPacketAdapter();

			// Any failure here, including a failed connection to the information port, is
			// swallowed and leaves answerDataPacket null.
			try
			{
				this.ConnectToInformationPort();

				DataPacket inDataPacket = adapter.TransformToDataPacket(command);

				answerDataPacket = TcpPacketManager.Instance.SendInformation(inDataPacket);
			}
			catch
			{ }

			if (answerDataPacket == null)
			{
				// With no reply the caller gets a packet carrying only the command name; only an
				// exception reply actually raises an error.
				return new CommandPacket(command.CommandName);				
			}

			CommandPacket answer = adapter.TransformToCommandPacket(answerDataPacket);
			
			if (answer.IsException)
			{
				string exceptionMessage = "[DSEthernet] ";				
				if (answer.Parameters.Length > 0 && answer.Parameters[0] is string)
				{
					exceptionMessage += (string)answer.Parameters[0];
				}
								
				throw new CommunicationException(exceptionMessage);				
			}
			
			return answer;
		}

		public void ConnectToLargePort()
		{
			try 
			{
				TcpPacketManager.Instance.ConnectToLargePortIfNeeded();
			}
			catch (TcpCommunicationException ex) 
			{
				throw new CommunicationException(ex.Message);
			}
		}

		public string GetConnectedUserIP()
		{
			string userIp = "";

			CommandPacket command = new CommandPacket(Commands.GET_SERVER_INFORMATION);

			CommandPacket answer = this.GetInformation(command);

			// The reply must hold exactly one parameter; otherwise "" is returned, and a
			// non-string single parameter yields null through the as cast.
			if (answer.Parameters.Length == 1)
			{
				userIp = answer.Parameters[0] as string;
			}

			return userIp;
		}
	}
}
