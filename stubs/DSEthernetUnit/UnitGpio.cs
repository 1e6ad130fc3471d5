// Stand-in for the DriveMate Ethernet unit: its GPIO board and its serial port. The GPIO takes the same 16-byte "GC"
// command frames as the USB GPIO (written with GW, endpoint 1) and queues "GR" reply frames, and the data of
// measurements and flash reads, for GR (endpoint 129): features (target power and short circuit, bridge reset, LEDs,
// buzzer, button, ADC, port selection), beeps, current samples, its flash. The events since the last reply ride in
// the reply's status (0x20: the target's power changed, 0x40: the target is shorted, 0x80: the button went down or
// up); a caller presses the button and shorts the target with ButtonDown and ShortCircuit. GBO/GEO bracket the
// client's GPIO operations. The serial port has a loopback plug: what the client writes comes back to be read,
// announced by a CDR notification once at least ReceivedBytesThreshold characters wait.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using ATADevices;
using Communication;

namespace DSEthernetUnit
{
    public partial class EthernetUnit
    {
        const ushort GC_SIGNATURE = 0x4347, GR_SIGNATURE = 0x5247;
        const int GPIO_FLASH_SIZE = 0x10000;
        const uint ERROR_TIMEOUT = 1460;
        const byte EVT_IDECON = 0x20, EVT_SC = 0x40, EVT_BTN = 0x80;

        readonly Queue<byte[]> __GpioReplies = new Queue<byte[]>();
        readonly uint[] __Features = new uint[15];
        readonly byte[] __GpioFlash = new byte[GPIO_FLASH_SIZE];
        readonly Stopwatch __MeasureClock = new Stopwatch();
        byte __Events;
        bool __TargetPower = true, __ButtonDown, __ButtonWentDown;
        int __SampleCounter;
        (bool Expecting, ushort Tag, int Offset, int Count, bool Restart) __Upload;

        public int GpioOperations { get; private set; }
        public byte[] LastSound { get; private set; }

        /// <summary>
        /// The target disk's power: switching it makes the GPIO report the change in its next reply.
        /// </summary>
        public bool TargetPower
        {
            get { return __TargetPower; }
            set
            {
                lock (__GpioReplies)
                {
                    if (value != __TargetPower)
                        __Events |= EVT_IDECON;
                    __TargetPower = value;
                }
            }
        }

        /// <summary>
        /// The button is held down: each change is reported in the next reply, and a press is remembered until the
        /// button feature is read.
        /// </summary>
        public bool ButtonDown
        {
            get { return __ButtonDown; }
            set
            {
                lock (__GpioReplies)
                {
                    __ButtonDown = value;
                    __ButtonWentDown |= value;
                    __Events |= EVT_BTN;
                }
            }
        }

        /// <summary>
        /// A short circuit on the target's power (its status, 0: none): every reply reports it while it lasts.
        /// </summary>
        public byte ShortCircuit { get; set; }

        void GpioReply(ushort tag, byte status, byte[] vardata = null)
        {
            var frame = new byte[16];
            BitConverter.GetBytes(GR_SIGNATURE).CopyTo(frame, 0);
            BitConverter.GetBytes(tag).CopyTo(frame, 2);
            frame[4] = (byte)(status | __Events | (ShortCircuit != 0 ? EVT_SC : 0));
            __Events = 0;
            if (vardata != null)
                Array.Copy(vardata, 0, frame, 5, Math.Min(11, vardata.Length));
            __GpioReplies.Enqueue(frame);
        }

        /// <summary>
        /// About 0.45 A on 5 V and 0.3 A on 12 V while the target is powered (ADC counts, big-endian), with a little ripple.
        /// </summary>
        void CurrentSample(byte[] buffer, int offset)
        {
            int ripple = __SampleCounter++ % 7;
            int i5 = __TargetPower ? 184 + ripple : 0, i12 = __TargetPower ? 98 + ripple / 2 : 0;
            buffer[offset] = (byte)(i5 >> 8); buffer[offset + 1] = (byte)i5;
            buffer[offset + 2] = (byte)(i12 >> 8); buffer[offset + 3] = (byte)i12;
        }

        void GpioCommand(ushort tag, byte command, byte[] v)
        {
            var vardata = new byte[11];
            int offset = v[0] << 8 | v[1], count = v[2] << 8 | v[3];
            switch ((DriveMateGPIOCommands)command)
            {
                case DriveMateGPIOCommands.gcNOP:
                case DriveMateGPIOCommands.gcInquiry:
                    vardata[0] = 2; vardata[1] = 5;
                    break;
                case DriveMateGPIOCommands.gcReset:
                    __GpioReplies.Clear();
                    __MeasureClock.Reset();
                    break;
                case DriveMateGPIOCommands.gcGetFeature:
                case DriveMateGPIOCommands.gcSetFeature:
                    if (v[0] >= __Features.Length)
                    {
                        GpioReply(tag, (byte)DriveMateGPIOStatus.gsBadParam);
                        return;
                    }
                    var feature = (DriveMateGPIOFeatures)v[0];
                    uint value = BitConverter.ToUInt32(v, 1);
                    if (command == (byte)DriveMateGPIOCommands.gcSetFeature)
                    {
                        if (feature == DriveMateGPIOFeatures.fPwr && (value & 1) != (__TargetPower ? 1u : 0u))
                        {
                            __TargetPower = (value & 1) != 0;
                            __Events |= EVT_IDECON;
                        }
                        __Features[v[0]] = value;
                    }
                    else if (feature == DriveMateGPIOFeatures.fPwr)
                    {
                        vardata[0] = __TargetPower ? (byte)1 : (byte)0;
                        vardata[1] = ShortCircuit;
                    }
                    else if (feature == DriveMateGPIOFeatures.fBtn)
                    {
                        // 0: pressed now / pressed since the last read
                        vardata[0] = __ButtonDown ? (byte)0 : (byte)1;
                        vardata[1] = __ButtonWentDown ? (byte)0 : (byte)1;
                        __ButtonWentDown = false;
                    }
                    else if (feature == DriveMateGPIOFeatures.fADC)
                        CurrentSample(vardata, 0);
                    else if (feature == DriveMateGPIOFeatures.fUnitRdy)
                        vardata[0] = 1;
                    else
                        BitConverter.GetBytes(__Features[v[0]]).CopyTo(vardata, 0);
                    break;
                case DriveMateGPIOCommands.gcMeasure:
                    int samples = 0;
                    if (__MeasureClock.IsRunning)
                    {
                        samples = (int)Math.Min(256, __MeasureClock.ElapsedMilliseconds);
                        __MeasureClock.Restart();
                    }
                    var data = new byte[samples * 4];
                    for (int i = 0; i < samples; i++)
                        CurrentSample(data, i * 4);
                    __GpioReplies.Enqueue(data);
                    break;
                case DriveMateGPIOCommands.gсBeep:
                    LastSound = new[] { v[0], v[1], v[2], v[3], v[4] };
                    break;
                case DriveMateGPIOCommands.gcFlashWr:
                    __Upload = (true, tag, offset, count, v[4] != 0);
                    return;
                case DriveMateGPIOCommands.gcFlashRd:
                    if (offset + count > GPIO_FLASH_SIZE)
                    {
                        GpioReply(tag, (byte)DriveMateGPIOStatus.gsBadParam);
                        return;
                    }
                    var flash = new byte[count];
                    Array.Copy(__GpioFlash, offset, flash, 0, count);
                    __GpioReplies.Enqueue(flash);
                    break;
                case DriveMateGPIOCommands.gcMeasureStart:
                    if (v[0] != 0)
                        __MeasureClock.Restart();
                    else
                        __MeasureClock.Reset();
                    break;
                default:
                    GpioReply(tag, (byte)DriveMateGPIOStatus.gsBadCmd);
                    return;
            }
            GpioReply(tag, (byte)DriveMateGPIOStatus.gsOK, vardata);
        }

        void GpioWrite(byte[] data)
        {
            if (__Upload.Expecting)
            {
                Array.Copy(data, 0, __GpioFlash, __Upload.Offset, Math.Min(data.Length, Math.Max(0, GPIO_FLASH_SIZE - __Upload.Offset)));
                __Upload.Expecting = false;
                if (!__Upload.Restart)
                    GpioReply(__Upload.Tag, __Upload.Offset + __Upload.Count > GPIO_FLASH_SIZE ? (byte)DriveMateGPIOStatus.gsBadParam : (byte)DriveMateGPIOStatus.gsOK);
                return;
            }
            if (data.Length == 16 && BitConverter.ToUInt16(data, 0) == GC_SIGNATURE)
                GpioCommand(BitConverter.ToUInt16(data, 2), data[4], new ArraySegment<byte>(data, 5, 11).ToArray());
        }

        void RegisterGpioCommands()
        {
            RegisterStandard("GBO", (c, client) => { GpioOperations++; return new object[0]; });
            RegisterStandard("GEO", (c, client) => new object[0]);
            RegisterQuick("GW", (request, answer) =>
            {
                var f = request.Formatter;
                f.TakeIntegerBytes(request.Payload); // endpoint
                byte[] data = f.TakeByteArray(request.Payload);
                int size = f.TakeIntegerBytes(request.Payload);
                lock (__GpioReplies)
                    GpioWrite(new ArraySegment<byte>(data, 0, Math.Min(size, data.Length)).ToArray());
                answer.AddRange(f.Serialize(Math.Min(size, data.Length)));
                answer.AddRange(f.Serialize(0));
            });
            RegisterQuick("GR", (request, answer) =>
            {
                var f = request.Formatter;
                f.TakeIntegerBytes(request.Payload); // endpoint
                f.TakeByteArray(request.Payload);
                int size = f.TakeIntegerBytes(request.Payload);
                byte[] packet = null;
                lock (__GpioReplies)
                    if (__GpioReplies.Count > 0)
                        packet = __GpioReplies.Dequeue();
                byte[] data = packet == null ? new byte[0] : new ArraySegment<byte>(packet, 0, Math.Min(size, packet.Length)).ToArray();
                answer.AddRange(f.SerializeByteArray(data));
                answer.AddRange(f.Serialize(data.Length));
                answer.AddRange(f.Serialize(packet == null ? (int)ERROR_TIMEOUT : 0));
            });
        }

        // ---- serial port ----

        readonly StringBuilder __SerialReceived = new StringBuilder();
        bool __SerialOpen;
        int __SerialThreshold = 1, __SerialBaudRate = 9600;
        string __SerialPortName = "/dev/ttyS0";

        void RegisterSerialCommands()
        {
            RegisterStandard("CIO", (c, client) => new object[] { __SerialOpen });
            RegisterStandard("CGRBT", (c, client) => new object[] { __SerialThreshold });
            RegisterStandard("CSRBT", (c, client) => { __SerialThreshold = (int)c.Parameters[0]; return new object[0]; });
            RegisterStandard("CGBR", (c, client) => new object[] { __SerialBaudRate });
            RegisterStandard("CSBR", (c, client) => { __SerialBaudRate = (int)c.Parameters[0]; return new object[0]; });
            RegisterStandard("CGPN", (c, client) => new object[] { __SerialPortName });
            RegisterStandard("CSPN", (c, client) => { __SerialPortName = (string)c.Parameters[0]; return new object[0]; });
            RegisterStandard("CO", (c, client) => { __SerialOpen = true; return new object[0]; });
            RegisterStandard("CC", (c, client) => { __SerialOpen = false; return new object[0]; });
            RegisterStandard("CR", (c, client) =>
            {
                lock (__SerialReceived)
                {
                    string text = __SerialReceived.ToString();
                    __SerialReceived.Clear();
                    return new object[] { text };
                }
            });
            RegisterStandard("CW", (c, client) =>
            {
                if (!__SerialOpen)
                    throw new InvalidOperationException("The serial port is closed");
                bool ready;
                lock (__SerialReceived)
                {
                    __SerialReceived.Append((string)c.Parameters[0]);
                    ready = __SerialReceived.Length >= __SerialThreshold;
                }
                if (ready)
                    Notify(new CommandPacket("CDR"));
                return new object[0];
            });
        }
    }
}
