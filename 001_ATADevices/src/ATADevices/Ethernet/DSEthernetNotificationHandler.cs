/*
 * Server notification handler for the Ethernet serial port. Its only accepted command is "CDR",
 * which it forwards to the port's OnDataReceived. Any other command name throws
 * NotSupportedException, and the handler always returns null, so no reply packet is produced.
 */
using System;
using Communication;


namespace ATADevices.Ethernet
{
    public class DSEthernetNotificationHandler : IServerNotificationHandler
    {
        private readonly DSEthernetSerialPort __SerialPort;

        public DSEthernetNotificationHandler(DSEthernetSerialPort serialPort)
        {
            // Rejecting null here means Route never has to check the port.
            if (serialPort == null)
                throw new ArgumentNullException("serialPort");

            __SerialPort = serialPort;
        }

        #region IServerNotificationHandler Members
        public CommandPacket Route(CommandPacket command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            CommandPacket result = null;
            if (command.CommandName.Equals("CDR"))  //CheckDataReady command is a result some data is ready for reading
            {
                __SerialPort.OnDataReceived();
            }
            else
                throw new NotSupportedException("Command '" + command.CommandName + "' is not supported");

            return result;
        }
        #endregion
    }
}
