using System;
using System.Diagnostics.Contracts;
using System.Collections.Generic;
using System.Net.Sockets;

using Common.EthernetUnitsDiscovery;

namespace Communication.Tcp
{
    /// <summary>
    /// Represents interface between multiple DataPacket and TCP network manager
    /// </summary>
    internal class MultipleTcpPacketManager
    {
        private const string COSSACK_UNIT_GROUP_ADDRESS = "224.2.0.5";
        private const int COSSACK_UNIT_GROUP_PORT = 18300;
        private const int COSSACK_UNIT_RESPONSE_PORT = 18301;
        private const int STANDARD_PORT = CommunicationConstants.COSSACK_SEND_RECEIVE_PORT;

		private readonly MulticastListener __MulticastListener;
        private readonly Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway> __UnitToGatewayMap;

		private readonly ConnectionThread __ConnectionThread;

        /// <summary>
        /// The same lock object is passed to ConnectionThread, so both sides serialize access to
        /// the map through it.
        /// </summary>
        private readonly object __UnitToGatewayMapLock;

        /// <summary>
        /// Event of discovering a new Cossack unit appears
        /// </summary>
        public event UnitFoundDelegate UnitFound;

        public event PortInUseDelegate PortInUse;

        /// <summary>
        /// Creates a new component of the multiple packet manager 
        /// </summary>
        internal MultipleTcpPacketManager()
        {
            __UnitToGatewayMapLock = new object();

			// Multicast listener
			__MulticastListener = new MulticastListener(COSSACK_UNIT_GROUP_ADDRESS, COSSACK_UNIT_GROUP_PORT, COSSACK_UNIT_RESPONSE_PORT);
			// Handlers are attached here, before Listen starts the listener.
			__MulticastListener.UnitFound += MulticastListener_UnitFound;
            __MulticastListener.PortInUse += MulticastListener_PortInUse;

            __UnitToGatewayMap = new Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway>();

            // Connection thread
            __ConnectionThread = new ConnectionThread(__UnitToGatewayMap, __UnitToGatewayMapLock);
        }

        /// <summary>
		/// Map of discovered devices to TCP gateway components ready for sending and receiving packets
        /// </summary>
		internal Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway> UnitToGatewayMap
        {
            // This is the live dictionary, not a copy; the connection thread adds and removes
            // entries in it under a private lock.
            get { return __UnitToGatewayMap; }
        }

		/// <summary>
        /// Opens the communication channels in asynchronous mode
        /// </summary>
		internal void Listen()
		{
			//
			// Now open the asynchronous multicast channel
			//
			__MulticastListener.ServeForever();

			//
			// Open the TCP channel
			//
			__ConnectionThread.Start();
		}

        /// <summary>
        /// Closes the communication channels in synchronous mode
        /// </summary>
		internal void Stop()
		{
            // The listener stops first so no new units are added, and the connection thread stops
            // next so it cannot reconnect gateways while they are being stopped.
            __MulticastListener.Stop();
			__ConnectionThread.Stop();

            lock (__UnitToGatewayMapLock)
            {
                // Stop current sessions
                foreach (OneUnitTcpPacketGateway gateway in __UnitToGatewayMap.Values)
                {
                    if (gateway.IsConnected)
                    {
                        gateway.Stop();
                    }
                }
            }
		}

        /// <summary>
        /// Reconnects all connected devices and rescans the network
        /// </summary>
        internal void Reconnect()
        {
            lock (__UnitToGatewayMapLock)
            {
                foreach (OneUnitTcpPacketGateway gateway in __UnitToGatewayMap.Values)
                {
                    // Terminate sessions
                    if (gateway.IsConnected)
                    {
                       // Only the send/receive socket is closed.
                       gateway.Disconnect();
                    }
                }

                // Clear the list in order to receive again new unit notifications from TCP connection thread
                __UnitToGatewayMap.Clear();
            }
        }

        /// <summary>
        /// Attempt discovering a new Cossack unit by sending a quick command through the network
        /// and a new transport gateway instance will be created for appropriate IP address
        /// </summary>
        /// <param name="unit">Found Cossack unit to send command to</param>
        /// <param name="dataPacket">Data packet to send</param>
        /// <returns>Response data packet or null if failed</returns>
        /// <exception cref="ArgumentNullException">unit == null || dataPacket == null</exception>
        /// <exception cref="MissingUnitException">When the unit is not in the map</exception>
        internal DataPacket Send(FoundEthernetUnit unit, DataPacket dataPacket)
        {
            Contract.Requires<ArgumentNullException>(unit != null, "unit");
            Contract.Requires<ArgumentNullException>(dataPacket != null, "dataPacket");

            // Unlike SendQuickCommand, a missing unit gives MissingUnitException rather than the
            // indexer's KeyNotFoundException.
            if(!UnitToGatewayMap.ContainsKey(unit))
            {
                throw new MissingUnitException();
            }

            OneUnitTcpPacketGateway gateway = UnitToGatewayMap[unit];
			DataPacket result = null;

			if (gateway != null)
			{
				// A gateway that is not connected yet makes this return null instead of throwing.
				if (gateway.IsConnected)
				{
					// The same formatter serializes the request and deserializes the reply.
					var formatter = new BinaryDataFormatter();
					var byteData = formatter.Serialize(dataPacket);

					byte[] responseData = gateway.Send(byteData);
                    result = formatter.Deserialize(responseData);
				}
			}

			return result;
        }

        /// <summary>
        /// Attempt to send a quick command byte array
        /// </summary>
        /// <param name="unit">Found Cossack unit</param>
        /// <param name="byteData">Array of bytes with quick command</param>
        /// <returns>Response byte data or null if failed</returns>
        /// <exception cref="ArgumentNullException">unit == null || byteData == null</exception>
        internal byte[] SendQuickCommand(FoundEthernetUnit unit, byte[] byteData)
        {
			Contract.Requires<ArgumentNullException>(unit != null, "unit");
			Contract.Requires<ArgumentNullException>(byteData != null, "byteData");

            // A unit missing from the map makes the indexer throw KeyNotFoundException.
            OneUnitTcpPacketGateway gateway = UnitToGatewayMap[unit];
			if (gateway != null)
			{
				if (gateway.IsConnected)
				{
					byte[] responseData = gateway.Send(byteData);
					return responseData;
				}
			}

            return null;
        }

		internal static byte Ping(byte b)
		{
			var a = new byte[0];

			return a[0];
		}

        /// <summary>
        /// Updates IP filter
        /// </summary>
        /// <param name="newIPFilter">New IP filter</param>
        internal void UpdateIPFilter(string newIPFilter)
        {
            Contract.Requires<ArgumentNullException>(newIPFilter != null, "newIPFilter");

            __MulticastListener.IPFilter = newIPFilter;
        }

		private void MulticastListener_UnitFound(FoundEthernetUnit unit)
		{
            // Only the first report of a unit creates a gateway; later reports for a known unit
            // raise no event.
            if (!__UnitToGatewayMap.ContainsKey(unit))
            {
                // Only the send/receive port is given; the base constructor replaces the zero GPIO
                // and notify ports with defaults.
                OneUnitTcpPacketGateway gateway = new OneUnitTcpPacketGateway(unit.IpAddress, STANDARD_PORT);
                lock (__UnitToGatewayMapLock)
                {
                    __UnitToGatewayMap.Add(unit, gateway);
                }

                if (UnitFound != null)
                {
                    // The event fires after the gateway is in the map, so a handler's Send finds
                    // the unit. Send still returns null until the connection thread has connected
                    // it.
                    UnitFound(unit);
                }
            }
		}

        private bool MulticastListener_PortInUse(ProtocolType protocol, int portNumber)
        {
            if (PortInUse != null)
            {
                return PortInUse(protocol, portNumber);
            }

            // With no subscriber the listener gets false.
            return false;
        }
    }
}
