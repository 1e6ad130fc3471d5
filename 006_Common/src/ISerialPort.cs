using System.IO.Ports;

namespace Common
{
    /// <summary>
    /// A serial port, local or on a remote unit.
    /// </summary>
    public interface ISerialPort
    {
        event SerialDataReceivedEventHandler DataReceived;

        bool IsOpen { get; }

        int ReceivedBytesThreshold { get; set; }

        int BaudRate { get; set; }

        string PortName { get; set; }

        void Open();

        void Close();

        string ReadExisting();

        void Write(string Text);
    }
}
