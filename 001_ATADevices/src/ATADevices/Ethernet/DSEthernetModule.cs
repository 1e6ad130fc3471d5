/*
 * Drives ATA devices through a remote server: most operations here are packed into a CommandPacket
 * and sent over a shared CommandPacketRouter. A process-wide DSEthernetModule owns the router, the
 * GPIO wrapper and the device state, and builds the controller/channel/device tree from
 * server-supplied descriptions. Controllers hand the router down to channels, which address each
 * packet by controller index and channel index. DSEthernetSerialPort maps the serial-port
 * interface onto the same router. Initialize must run before SetupDeviceConfiguration, before a
 * serial port is constructed and before DeviceState is used, because all of them read the router
 * or GPIO objects it creates; the module also watches GPIO events to confirm short circuits and to
 * unregister the target disk when target power changes.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using Communication;
using Common;
using NetFSTools;
using ATADevices.GPIO;

namespace ATADevices.Ethernet
{
    //EthernetSerialPort
    public class DSEthernetSerialPort : Common.ISerialPort
    {
        /// <summary>
        /// Taken once from the module singleton when the port is built; every property and method
        /// below is a request/response exchange over it, so even reading IsOpen or BaudRate sends a
        /// packet.
        /// </summary>
        private readonly CommandPacketRouter __Router;
        public event SerialDataReceivedEventHandler DataReceived;

        /// <summary>
        /// Must be constructed after DSEthernetModule.Instance.Initialize, otherwise the captured
        /// router is null.
        /// </summary>
        public DSEthernetSerialPort()
        {
            __Router = DSEthernetModule.Instance.Router;
        }

        public bool IsOpen
        {
            get
            {
                CommandPacket request = new CommandPacket("CIO");
                CommandPacket response = __Router.Send(request);
                // Getters cast the first response parameter directly, so a reply with no
                // parameters throws IndexOutOfRangeException and one of another type throws
                // InvalidCastException.
                bool isOpen = (bool)response.Parameters[0];
                return isOpen;
            }
        }

        public int ReceivedBytesThreshold
        {
            get
            {
                CommandPacket request = new CommandPacket("CGRBT");
                CommandPacket response = __Router.Send(request);
                int threshold = (int)response.Parameters[0];
                return threshold;
            }
            set
            {
                // Setters send the new value as the packet parameter and ignore the reply.
                CommandPacket request = new CommandPacket("CSRBT", value);
                __Router.Send(request);
            }
        }

        public int BaudRate
        {
            get
            {
                CommandPacket request = new CommandPacket("CGBR");
                CommandPacket response = __Router.Send(request);
                int baudRate = (int)response.Parameters[0];
                return baudRate;
            }
            set
            {
                CommandPacket request = new CommandPacket("CSBR", value);
                __Router.Send(request);
            }
        }

        public string PortName
        {
            get
            {
                CommandPacket request = new CommandPacket("CGPN");
                CommandPacket response = __Router.Send(request);
                string portName = (string)response.Parameters[0];
                return portName;
            }
            set
            {
                CommandPacket request = new CommandPacket("CSPN", value);
                __Router.Send(request);
            }
        }

        public void Close()
        {
            CommandPacket request = new CommandPacket("CC");
            __Router.Send(request);
        }

        public void Open()
        {
            CommandPacket request = new CommandPacket("CO");
            __Router.Send(request);
        }

        public string ReadExisting()
        {
            CommandPacket request = new CommandPacket("CR");
            CommandPacket response = __Router.Send(request);
            // Returns the text the server sends back as the first parameter.
            string result = (string)response.Parameters[0];
            return result;
        }

        public void Write(string text)
        {
            // Null or empty text is rejected locally, so no packet is sent for it.
            if (string.IsNullOrEmpty(text)) throw new ArgumentException(null, "text");
            CommandPacket request = new CommandPacket("CW", text);
            __Router.Send(request);
        }

        public void OnDataReceived()
        {
            // Raises DataReceived with null event args, so handlers must not read the args; does
            // nothing when no handler is attached.
            if (DataReceived != null)
            {
                DataReceived(this, null);
            }
        }
    }

    // ATA DEVICE MODULE 

    public sealed class DSEthernetModule
    {
        /// <summary>
        /// Version the client expects; the constructor requires exactly three dot-separated parts,
        /// and IsCompatible and the one-argument ServerHasOlderVersion compare against it.
        /// </summary>
        public const string EXPECTED_SERVER_VERSION = "2.6.9";
        public const string SERVER_VERSION_WITH_MULTIPLE_IPS = "2.6.0";
        public const string SERVER_VERSION_WITH_NEW_LINUX_KERNEL = "2.6.1";
        /// <summary>
        /// Backing field of ShortCircuit; GPIO_EventOccured reads it once into a local before
        /// invoking.
        /// </summary>
        private ShortCircuitStatusNotificationDelegate __ShortCircuitDetected = null;
        public event ShortCircuitStatusNotificationDelegate ShortCircuit
        {
            add
            {
                // Lock-free subscribe: combine onto a snapshot and publish with CompareExchange;
                // if another thread changed the field in between, the exchange fails and the loop
                // retries with the fresh value, so no subscription is lost.
                ShortCircuitStatusNotificationDelegate originalValue, computedValue;
                do
                {
                    originalValue = __ShortCircuitDetected;
                    computedValue = (ShortCircuitStatusNotificationDelegate)Delegate.Combine(originalValue, value);
                } while (Interlocked.CompareExchange(ref __ShortCircuitDetected, computedValue, originalValue) != originalValue);
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove; removing a handler that is not
                // subscribed leaves the list unchanged.
                ShortCircuitStatusNotificationDelegate originalValue, computedValue;
                do
                {
                    originalValue = __ShortCircuitDetected;
                    computedValue = (ShortCircuitStatusNotificationDelegate)Delegate.Remove(originalValue, value);
                } while (Interlocked.CompareExchange(ref __ShortCircuitDetected, computedValue, originalValue) != originalValue);
            }
        }

        #region Singleton handling

        /// <summary>
        /// Lazily created by the Instance getter; the setter can replace it.
        /// </summary>
        private static DSEthernetModule __Instance = null;

        private DSEthernetModule()
        {
            String _expectedServerVersion = DSEthernetModule.EXPECTED_SERVER_VERSION;
            // "2.6.9" splits into three parts; any other count aborts construction, so the
            // Instance getter itself throws.
            if (_expectedServerVersion.Split('.').Length != 3)
            {
                throw new System.InvalidOperationException("Version must contain 3 numbers!");
            }
            //
            // Default controller/channels settings
            //
            __Controllers = new DSEthernetController[0];
            // Nothing is pending until the target loses power during a test in progress.
            __DelayedTargetDiskUnregistration = false;

            // common class mapping for Client and Service
            CommunicationClassMapping.InitializeDataAssembly("ATADevices.dll");
            CommunicationClassMapping.AddClassMapping("ATADevices.ATAStatus", "atadevices.ATAStatus");
            CommunicationClassMapping.AddClassMapping("ATADevices.Information.ATAControllerInfo", "atadevices.Information.ATAControllerInfo");
            CommunicationClassMapping.AddClassMapping("ATADevices.Information.ATAChannelInfo", "atadevices.Information.ATAChannelInfo");
            CommunicationClassMapping.AddClassMapping("ATADevices.Information.ATADeviceInfo", "atadevices.Information.ATADeviceInfo");
            CommunicationClassMapping.AddClassMapping("ATADevices.ATADeviceLocation", "atadevices.Enums.ATADeviceLocation");
            CommunicationClassMapping.AddClassMapping("ATADevices.ATAResult", "atadevices.Enums.ATAResult");
            CommunicationClassMapping.AddClassMapping("ATADevices.ATAIdentifyStatus", "atadevices.Enums.ATAIdentifyStatus");
            CommunicationClassMapping.AddClassMapping("ATADevices.SCSIResult", "atadevices.Enums.SCSIResult");
            CommunicationClassMapping.AddClassMapping("ATADevices.PortCommutation", "atadevices.Enums.PortCommutation");
            CommunicationClassMapping.AddClassMapping("ATADevices.ATADiskMode", "atadevices.Enums.ATADiskMode");
        }

        public static DSEthernetModule Instance
        {
            get
            {
                // First access constructs the module, which also registers the class mappings.
                if (__Instance == null)
                {
                    __Instance = new DSEthernetModule();
                }
                return __Instance;
            }
            set
            {
                __Instance = value;
            }
        }

        #endregion

        #region Controllers handling

        /// <summary>
        /// Empty until SetupDeviceConfiguration, so the lookups below find nothing or throw before
        /// then.
        /// </summary>
        private DSEthernetController[] __Controllers;

        public DSEthernetController[] Controllers
        {
            get { return __Controllers; }
        }

        public DSEthernetDisk TargetDisk
        {
            get
            {
                // Scans every channel of every controller for the target and takes its device 0;
                // the break leaves only the channel loop, so a target on a later controller
                // replaces an earlier one. Returns null when no target exists or its first device
                // is not a DSEthernetDisk.
                DSEthernetDisk result = null;
                foreach (DSEthernetController controller in __Controllers)
                {
                    foreach (DSEthernetChannel channel in controller.Channels)
                    {
                        if (channel.IsTarget)
                        {
                            result = channel.Devices[0] as DSEthernetDisk;
                            break;
                        }
                    }
                }
                return result;
            }
        }

        public DSEthernetChannel TargetChannel
        {
            get
            {
                // Unlike TargetDisk, returns the first target channel found and throws
                // DSEthernetException when none exists.
                foreach (DSEthernetController controller in __Controllers)
                {
                    foreach (DSEthernetChannel channel in controller.Channels)
                    {
                        if (channel.IsTarget)
                        {
                            return channel;
                        }
                    }
                }
                throw new DSEthernetException("Destination channel is not found");
            }
        }

        public CommandPacketRouter Router
        {
            get { return __Router; }
        }

        /// <summary>
        /// Null until Initialize runs; IsConnected then reports false.
        /// </summary>
        private CommandPacketRouter __Router;
        private DriveMateGPIO __GPIO;
        /// <summary>
        /// Wraps __GPIO to hold the current DeviceState; also created by Initialize, so DeviceState
        /// must not be read or set before it.
        /// </summary>
        private GPIODeviceState __DeviceState;

        public DriveMateGPIO GPIO
        {
            get { return __GPIO; }
        }

        public bool IsConnected
        {
            get { return (__Router != null) && __Router.IsConnected; }
        }

        /// <summary>
        /// Previous short-circuit event time from Timers.GetPerformanceCounter; zero until the
        /// first event.
        /// </summary>
        private long __LastSCEventTime;
        /// <summary>
        /// Set by HandleTargetPowerChange during a test in progress; consumed by the DeviceState
        /// setter when the state leaves dsInProgress.
        /// </summary>
        private bool __DelayedTargetDiskUnregistration;

        public DeviceState DeviceState
        {
            get
            {
                return __DeviceState.State;
            }
            set
            {
                // A ServerConnectionLostException from either step is swallowed, so the setter
                // never throws it; when it comes from unregistration, the new state is not stored.
                try
                {
                    //needed for DVDMAN-62: FAILED should have higher priority
                    if (__DelayedTargetDiskUnregistration && __DeviceState.State == DeviceState.dsInProgress && value != DeviceState.dsInProgress)
                    {
                        // Acted on only when leaving dsInProgress: for example dsInProgress to any
                        // other state clears the flag, unregisters the target disk (waiting up to
                        // about 15 s) and only then stores the new state.
                        __DelayedTargetDiskUnregistration = false;
                        UnregisterTargetDiskIfExists();
                    }
                    __DeviceState.State = value;
                }
                catch (ServerConnectionLostException)
                {}
            }
        }

        public DSEthernetChannel SourceSATAChannel
        {
            get
            {
                // Source SATA is the first non-target channel on controller 0; throws
                // NotSupportedException with no controllers and DSEthernetException when
                // controller 0 has only target channels.
                if (__Controllers.Length < 1) throw new NotSupportedException("SourceSATAChannel: __Controllers.Length < 1");
                DSEthernetController controller = __Controllers[0];
                foreach (DSEthernetChannel channel in controller.Channels)
                {
                    if (!channel.IsTarget)
                    {
                        return channel;
                    }
                }
                throw new DSEthernetException("Source channel is not found");
            }
        }
        public DSEthernetChannel SourceIDEChannel
        {
            get
            {
                // Source IDE is channel 0 of controller 1; needs at least two controllers and
                // returns null when that controller has no channels.
                if (__Controllers.Length < 2) throw new NotSupportedException("SourceIDEChannel: __Controllers.Length < 2");
                DSEthernetController controller = __Controllers[1];
                if (controller.Channels.Count < 1)
                {
                    return null;
                }
                return (DSEthernetChannel)controller.Channels[0];
            }
        }

        #endregion

        public void SetupDeviceConfiguration(Information.ATAControllerInfo[] controllerInfos)
        {
            // Replaces the whole tree, dropping previously built controllers and devices; must
            // follow Initialize because each controller receives the current router and rejects
            // null.
            if (controllerInfos == null) throw new ArgumentNullException("controllerInfos");
            __Controllers = CreateControllers(controllerInfos);
        }

        #region Ethernet logic

        private DSEthernetController[] CreateControllers(Information.ATAControllerInfo[] controllerInfos)
        {
            List<DSEthernetController> result = new List<DSEthernetController>();

            for (int i = 0; i < controllerInfos.Length; i++)
            {
                Information.ATAControllerInfo controllerInfo = controllerInfos[i];
                // The controller index is the array position cast to byte and goes into every
                // channel packet; positions above 255 wrap, so 256 becomes 0.
                DSEthernetController ethernetController = new DSEthernetController(__Router, controllerInfo.Description, controllerInfo.FriendlyName, (byte)i);
                foreach (Information.ATAChannelInfo channelInfo in controllerInfo.Channels)
                {
                    DSEthernetChannel ethernetChannel = new DSEthernetChannel(ethernetController, channelInfo.ChannelIndex, channelInfo.Port);
                    foreach (Information.ATADeviceInfo deviceInfo in channelInfo.Devices)
                    {
                        // Devices start as ATAUnknownDevice placeholders; any location other than
                        // dlMaster fills the slave slot, and a repeated location overwrites the
                        // earlier placeholder.
                        var unknownDevice = new ATAUnknownDevice(ethernetChannel, deviceInfo.Location);
                        if (deviceInfo.Location == ATADeviceLocation.dlMaster)
                        {
                            ethernetChannel.MasterDevice = unknownDevice;
                        }
                        else
                        {
                            ethernetChannel.SlaveDevice = unknownDevice;
                        }
                    }
                    ethernetController.Channels.Add(ethernetChannel);
                }
                result.Add(ethernetController);
            }
            return result.ToArray();
        }

        public void Initialize(CommandPacketRouter router)
        {
            if (router == null) throw new ArgumentNullException("router");

            // Builds the GPIO wrapper over the router, hooks its short-circuit and target-power
            // events and builds device state over it; calling again replaces all three.
            __Router = router;
            __GPIO = new DriveMateGPIO(new GPIOEthernetDriver(router));
            __GPIO.EventOccured += GPIO_EventOccured;
            __GPIO.TargetPowerChanged += HandleTargetPowerChange;
            __DeviceState = new GPIODeviceState(__GPIO);
        }

        private void HandleTargetPowerChange(object sender, GPIOEvents e)
        {
            // Reacts only when evt_btn is false; during a test in progress the work is deferred to
            // the DeviceState setter, otherwise the target disk is unregistered at once, which can
            // block this handler up to about 15 s.
            if (!e.evt_btn)
            {
                // WRITE operation doesn't produce OS notifications so delay unregistration until the end of the test
                if (__DeviceState.State == DeviceState.dsInProgress)
                {
                    __DelayedTargetDiskUnregistration = true;
                    return;
                }
                UnregisterTargetDiskIfExists();
            }
        }

        private void UnregisterTargetDiskIfExists()
        {
            // Does nothing when no target disk is found; the result of UnregisterDisk is ignored.
            DSEthernetDisk targetDisk = TargetDisk;
            if (targetDisk != null)
            {
                UnregisterDisk(targetDisk);
            }
        }

        private void GPIO_EventOccured(object sender, GPIOEvents e)
        {
            // A short circuit counts only when the previous report was less than 1350 ms earlier:
            // reports at 0 ms and 900 ms notify subscribers on the second, reports at 0 ms and
            // 2000 ms notify nothing. The timestamp is refreshed on every report, so a steady
            // stream keeps firing.
            if (e.evt_sc)
            {
                if (Timers.PerformanceDifferenceMs(__LastSCEventTime) < 1350) // Less than 1.35s => Confirmation
                {
                    // Snapshot so a concurrent unsubscribe between the null check and the call
                    // cannot cause a null invocation; subscribers receive __GPIO.LastShortCircuit.
                    ShortCircuitStatusNotificationDelegate handler = __ShortCircuitDetected;
                    if (handler != null)
                        handler(__GPIO.LastShortCircuit);
                }
                __LastSCEventTime = Timers.GetPerformanceCounter();
            }
        }

        public void RescanDevices()
        {
            // Calls each controller's RescanDevices in array order.
            foreach (DSEthernetController ctrl in __Controllers)
            {
                ctrl.RescanDevices();
            }
        }

        #region Client XML poller support

        public string GetLastLogRecords()
        {
            // Problems come back as the returned text instead of an exception: a fixed message
            // when not connected, the exception message on failure, and null when the first
            // parameter is not a string.
            if ((__Router == null) || !__Router.IsConnected) return "No connection with server";
            string result = "";
            try
            {
                CommandPacket request = new CommandPacket("LGLR");
                CommandPacket response = __Router.Send(request);
                result = response.Parameters[0] as String;
            }
            catch (Exception e)
            {
                result = "Exception on client during GetLastLogRecords(): " + e.Message;
            }
            return result;
        }

        public DSEthernetController ChooseControllerWithDisk()
        {
            if (__Controllers.Length < 1) throw new InvalidOperationException("__Controllers.Length < 1");
            // Returns controller 0; throws InvalidOperationException when the tree is empty.
            DSEthernetController controller = __Controllers[0];
            return controller;
        }

        #endregion

        public void GPIOBeginOperation()
        {
            CommandPacket request = new CommandPacket("GBO");
            // Sent through the router's SendToGPIO path rather than Send, as is the end-operation
            // notice below.
            __Router.SendToGPIO(request);
        }

        public void GPIOEndOperation()
        {
            CommandPacket request = new CommandPacket("GEO");
            __Router.SendToGPIO(request);
        }

        public String GetServerVersion()
        {
            CommandPacket request = new CommandPacket("GSV");
            CommandPacket response = __Router.Send(request);
            // Exactly one parameter is accepted; it is cast to String, so a reply of another type
            // throws InvalidCastException.
            if (response.Parameters.Length != 1)
            {
                throw new ArgumentException("Wrong response on GET_SERVER_VERSION");
            }
            String version = (String)response.Parameters[0];
            return version;
        }

        public List<string> GetServerIPS()
        {
            CommandPacket request = new CommandPacket("GSP");
            CommandPacket response = __Router.Send(request);
            // Needs at least one parameter; each is turned into a string with ToString, in reply
            // order.
            if (response.Parameters.Length < 1)
            {
                throw new ArgumentException("Wrong response on GET_SERVER_IPS");
            }
            List<String> versions = new List<string>(response.Parameters.Length);
            foreach (Object ip in response.Parameters)
            {
                versions.Add(ip.ToString());
            }

            return versions;
        }

        public static bool IsCompatible(string serverVersion)
        {
            if (String.IsNullOrEmpty(serverVersion)) throw new ArgumentException(null, "serverVersion");
            // Compares part by part with "2.6.9"; the first differing part decides and a higher
            // server part counts as compatible. For example "2.7.0" gives true, "2.6.8" false,
            // "2.6.9" true and "2.6" false (different part count); a non-numeric part makes
            // int.Parse throw FormatException.
            String[] split1 = serverVersion.Split('.');
            String[] split2 = EXPECTED_SERVER_VERSION.Split('.');
            if (split1.Length != split2.Length) return false;
            bool result = true;
            for (int i=0; i<split1.Length; i++)
            {
                int a = int.Parse(split1[i]);
                int b = int.Parse(split2[i]);
                if (a != b)
                {
                    result = (a > b);
                    break;
                }
            }
            return result;
        }

        public static bool ServerHasOlderVersion(string serverVersion)
        {
            // Uses EXPECTED_SERVER_VERSION as the client version.
            return ServerHasOlderVersion(serverVersion, EXPECTED_SERVER_VERSION);
        }

        public static bool ServerHasOlderVersion(string serverVersion, string clientVersion)
        {
            if (String.IsNullOrEmpty(serverVersion)) throw new ArgumentException(null, "serverVersion");
            if (String.IsNullOrEmpty(clientVersion)) throw new ArgumentException(null, "clientVersion");
            String[] serverSplit = serverVersion.Split('.');
            String[] clientSplit = clientVersion.Split('.');
            int suma = 0;
            int sumb = 0;
            // suma and sumb hold the last compared parts, starting equal at 0 so the first pass
            // always runs; the loop stops at the first difference or the end of the shorter
            // version. For example "2.6.1" against "2.6.9" stops on 1 vs 9, giving true; "3"
            // against "2.6.9" stops on 3 vs 2, giving false.
            for (int i=0; i<serverSplit.Length && clientSplit.Length > i && suma == sumb; i++)
            {
                suma = int.Parse(serverSplit[i]); // the first part that differs decides
                sumb = int.Parse(clientSplit[i]);
            }
            // Equal here means no part differed within the common length, so the version with
            // fewer parts is older: "2.6" against "2.6.1" gives true.
            if (suma == sumb)
            {
                return serverSplit.Length < clientSplit.Length;
            }
            else
            {
                return suma < sumb;
            }
        }

        public void Stop()
        {
            // Passes through to the router set by Initialize.
            __Router.Stop();
        }

        /// <summary>
        /// Unregister disk from the OS and wait until it is gone
        /// </summary>
        public static bool UnregisterDisk(DSEthernetDisk ethernetDisk)
        {
            // Polls every 100 ms for up to 15000 ms, at most 150 further checks, and returns true
            // once the OS no longer lists the disk or false if it is still there at timeout; the
            // calling thread is blocked meanwhile.
            ethernetDisk.UnregisterFromOS();
            int ms = 0;
            bool isRegistered = ethernetDisk.IsRegisteredInOS();
            while (isRegistered && (ms < 15000)) // 15s timeout should be enough
            {
                ms += 100;
                Thread.Sleep(100);
                isRegistered = ethernetDisk.IsRegisteredInOS();
            }
            return !isRegistered;
        }

        public void SetupLargeDataHandler(DSEthernetDisk disk)
        {
            if(disk == null)
                throw new ArgumentNullException("disk");

            // Connects the large-data port first, then the same handler instance is given to both
            // the router and the disk.
            __Router.ConnectToLargePort();
            
            DSEthernetSourceReadingHandler handler = new DSEthernetSourceReadingHandler();

            __Router.SetLargeDataHandler(handler);

            disk.SetLargeDataHandler(handler);
        }

        #endregion


        // end of ATA DEVICE MODULE class
    }

    //CONTROLLER

    public class DSEthernetController : ATAController
    {
        /// <summary>
        /// Controller whose router and Index its channels use; UsesIDEBridge compares FriendlyName
        /// with this name ignoring case.
        /// </summary>
        private const string IDE_BRIDGE_CONTROLLER_NAME = "IDE Bridge Controller";
        
        private readonly CommandPacketRouter __Router;
        private readonly byte __Index;
        
        public DSEthernetController(CommandPacketRouter router, string description, string friendlyName, byte index) : base(description, friendlyName)
        {
            // The base constructor has already run when these checks execute; a bad argument still
            // throws before the object is returned.
            if (router == null) throw new ArgumentNullException("router");
            if (String.IsNullOrEmpty(description)) throw new ArgumentException(null, "description");
            if (String.IsNullOrEmpty(friendlyName)) throw new ArgumentException(null, "friendlyName");
            __Router = router;
            __Index = index;
        }

        /// <summary>
        /// Exposed internally so channels can reach the router through Controller.
        /// </summary>
        internal CommandPacketRouter Router
        {
            get { return __Router; }
        }

        public byte Index
        {
            get { return __Index; }
        }

        public bool UsesIDEBridge
        {
            get { return String.Compare(this.FriendlyName, IDE_BRIDGE_CONTROLLER_NAME, true) == 0; }
        }

    }

    // CHANNEL

    public class DSEthernetChannel : ATAChannel
    {
        /// <summary>
        /// Addressed on the server by the controller's Index and this channel index, both of which
        /// CreateCommandPacket puts into every packet.
        /// </summary>
        private readonly byte __ChannelIndex;
        private PortCommutation __Port;
        /// <summary>
        /// OR-ed into the status byte of monitor reads only; 0x80 is bit 7, the ATA BSY bit, so the
        /// monitor sees the device busy. Reset, InitChannel and a drive without HDD power in
        /// GetStatusForMonitor clear it.
        /// </summary>
        private byte __EmulationStatusMask = 0x00;
        /// <summary>
        /// Most recent status whose error flag was set; reads without error do not clear it, so it
        /// may be stale.
        /// </summary>
        private ATAStatus __LastErrorStatus = null;

        public DSEthernetChannel(ATAController controller, byte channelIndex, PortCommutation port) : base(controller)
        {
            if (controller == null) throw new ArgumentNullException("controller");
            __ChannelIndex = channelIndex;
            __Port = port;
            __LastErrorStatus = null;
        }

        internal CommandPacketRouter Router
        {
            // Casts Controller to DSEthernetController, so a channel built on another controller
            // type throws InvalidCastException here.
            get { return ((DSEthernetController)(Controller)).Router; }
        }

        public byte ChannelIndex
        {
            get { return __ChannelIndex; }
        }

        public override PortCommutation Port
        {
            get { return __Port; }
            set { __Port = value; }
        }

        public bool IsTarget
        {
            // Only a SATA channel with index 1 is the target; TargetDisk, TargetChannel and
            // SourceSATAChannel all rely on this test.
            get { return __Port == PortCommutation.SATA && __ChannelIndex == 1; }
        }

        public override DriveMateGPIO DeviceGPIO
        {
            // The module singleton's GPIO, shared by all channels.
            get { return DSEthernetModule.Instance.GPIO; }
        }

        // last error status of ATA device
        public ATAStatus LastErrorStatus
        {
            get { return __LastErrorStatus; }
        }

        // QUICK COMMAND methods
        private ATAStatus ReadStatusInternal(CommandPacket command)
        {
            // Quick commands bypass Send: the packet is serialized to bytes, sent with
            // SendQuickCommand and decoded as a status read. The reply must carry exactly two
            // parameters, status byte then error byte, else ATAChannelException; an error status
            // is also kept in LastErrorStatus.
            QuickCommandSerializer serializer = new QuickCommandSerializer();
            byte[] request = serializer.TransformToBytes(command);
            byte[] response = Router.SendQuickCommand(request);
            CommandPacket status = serializer.TransformBytesToReadStatusCommand(response);
            if (status.Parameters.Length != 2) throw new ATAChannelException(command.CommandName + ": wrong response, status is not read");
            ATAStatus result = new ATAStatus((byte)status.Parameters[0], (byte)status.Parameters[1]);
            if (result.error)
            {
                __LastErrorStatus = result;
            }
            return result;
        }

        private ATAStatus ReadStatusInternalForMonitor(CommandPacket command)
        {
            // Same exchange as ReadStatusInternal, but the emulation mask is OR-ed into the status
            // byte first: status 0x50 with mask 0x80 becomes 0xD0.
            QuickCommandSerializer serializer = new QuickCommandSerializer();
            byte[] request = serializer.TransformToBytes(command);
            byte[] response = Router.SendQuickCommand(request);
            CommandPacket status = serializer.TransformBytesToReadStatusCommand(response);
            if (status.Parameters.Length != 2) throw new ATAChannelException(command.CommandName + ": wrong response, status is not read");
            byte statusByte = (byte)status.Parameters[0];
            byte errorByte = (byte)status.Parameters[1];
            statusByte = (byte)(statusByte | __EmulationStatusMask);
            ATAStatus result = new ATAStatus(statusByte, errorByte);
            if (result.error)
            {
                __LastErrorStatus = result;
            }
            return result;
        }
        // QUICK COMMAND methods (END)

        private CommandPacket CreateCommandPacket(string commandName)
        {
            // Packets without arguments use the short constructor path.
            return CreateCommandPacket(commandName, false, new Object[] { });
        }

        private CommandPacket CreateCommandPacket(string commandName, bool isException, params Object[] parameters)
        {
            CommandPacket result;
            DSEthernetController controller = (DSEthernetController)(Controller);
            // With no parameters the short constructor is used and isException is not sent;
            // otherwise the full constructor carries isException and the parameters. Every packet
            // carries controller.Index and __ChannelIndex.
            if (parameters == null || parameters.Length == 0)
            {
                result = new CommandPacket(commandName, controller.Index, __ChannelIndex, 0);
            }
            else
            {
                result = new CommandPacket(commandName, controller.Index, __ChannelIndex, 0, isException, parameters);
            }
            return result;
        }

        public override void AbortCurrentOperation()
        {
            // The flag is set locally before the notice goes out with Notify, whose result is not
            // read.
            __Aborted = true;
            CommandPacket request = CreateCommandPacket("AO");
            Router.Notify(request);
        }

        public override void CancelAbortCurrentOperation(ATADeviceLocation location)
        {
            __Aborted = false;
            CommandPacket request = CreateCommandPacket("CAO");
            Router.Notify(request);
        }

        public override void WriteB(IDERegister reg, byte value)
        {
            // Register writes send the register and value; the reply is not inspected.
            CommandPacket request = CreateCommandPacket("WB", false, new object[] { reg, value });
            Router.Send(request);
        }

        public override void WriteW(IDERegister reg, ushort value)
        {
            CommandPacket request = CreateCommandPacket("WW", false, new object[] { reg, value });
            Router.Send(request);
        }

        public override byte ReadB(IDERegister reg)
        {
            CommandPacket request = CreateCommandPacket("RB", false, new object[] { reg });
            CommandPacket response = Router.Send(request);
            // Reads need at least one reply parameter, converted with JavaTypeConverter.
            if (response.Parameters.Length == 0) throw new ATAChannelException("ReadB: wrong response, byte is not read");
            byte result = JavaTypeConverter.ToByte(response.Parameters[0]);
            return result;
        }

        public override ushort ReadW(IDERegister reg, ATADeviceLocation location)
        {
            CommandPacket request = CreateCommandPacket("RW", false, new object[] { reg, location });
            CommandPacket response = Router.Send(request);
            if (response.Parameters.Length == 0) throw new ATAChannelException("ReadW: wrong response, byte is not read");
            ushort result = JavaTypeConverter.ToUShort(response.Parameters[0]);
            return result;
        }

        public override ATAStatus ReadStatus(ATADeviceLocation location)
        {
            byte ltmp;
            // The location is sent as a byte: 0 for dlMaster and 1 for any other location;
            // ReadStatusImmediate maps it the same way and differs only in packet name.
            if (location == ATADeviceLocation.dlMaster)
            {
                ltmp = 0;
            }
            else
            {
                ltmp = 1;
            }
            CommandPacket request = CreateCommandPacket("RS", false, new object[] { ltmp });
            ATAStatus result = ReadStatusInternal(request);
            return result;
        }

        public override ATAStatus ReadStatusImmediate(ATADeviceLocation location)
        {
            byte ltmp;
            if (location == ATADeviceLocation.dlMaster)
            {
                ltmp = 0;
            }
            else
            {
                ltmp = 1;
            }
            CommandPacket request = CreateCommandPacket("RSI", false, new object[] { ltmp });
            ATAStatus result = ReadStatusInternal(request);
            return result;
        }

        public override void Reset(ATADeviceLocation location)
        {
            // Status emulation is cleared before the reset request is sent.
            ClearRegistersEmulation();
            CommandPacket request = CreateCommandPacket("R", false, new object[] { location });
            Router.Send(request);
        }

        //MonitorSupport
        public override ATAStatus GetStatusForMonitor(ATADeviceLocation location)
        {
            // Without a connection returns 0xFF/0xFF, all bits set, without contacting the server;
            // with emulation on but no HDD power the mask is cleared first, so a powered-off drive
            // is not shown busy.
            if (!Router.IsConnected) return new ATAStatus(0xFF, 0xFF);
            if ((__EmulationStatusMask != 0) && (!DeviceGPIO.HDDPower)) ClearRegistersEmulation();

            CommandPacket request = CreateCommandPacket("GSFM", false, new object[] { location });
            ATAStatus result = ReadStatusInternalForMonitor(request);
            return result;
        }

        public override ATAResult ProcessATACommand(ATARegisters regs, Segment data, DataDirection direction, UInt32 rdyTimeout, UInt32 transferSize, ref UInt32 transferredBytes, bool udma = false)
        {
            if (regs == null) throw new ArgumentNullException("regs");

            byte[] writeData = new byte[0];
            CommandPacket request;

            // Only ddOut sends a payload copied from the segment; ddIn and ddNone omit it, and any
            // other direction throws NotSupportedException.
            if (direction == DataDirection.ddOut)
            {
                writeData = Helper.CopyBytesFromSegment(data);
                request = CreateCommandPacket("PAC", false, new object[] { direction, regs, rdyTimeout, transferSize, writeData });
            }
            else if (direction == DataDirection.ddIn || direction == DataDirection.ddNone)
            {
                request = CreateCommandPacket("PAC", false, new object[] { direction, regs, rdyTimeout, transferSize });
            }
            else
            {
                throw new NotSupportedException(direction.ToString());
            }
            // QUICK COMMAND methods
            QuickCommandSerializer serializer = new QuickCommandSerializer();
            // The quick-command body is the serialized request, then the register values, then the
            // register mask, in that order.
            byte[] requestBytes = serializer.TransformProcessATACommandToBytes(request);
            List<byte> allBytes = new List<byte>(requestBytes);
            allBytes.AddRange(serializer.TransformToBytes(regs.Regs));
            allBytes.AddRange(serializer.TransformToBytes(regs.RegMask));
            byte[] responseBytes = Router.SendQuickCommand(allBytes.ToArray());
            // Data is decoded only for ddIn; parameter 0 is the ATAResult and 1 the transferred
            // byte count, which is assigned even if the data check below throws.
            CommandPacket response = serializer.TransformBytesToProcessATACommand(responseBytes, direction == DataDirection.ddIn);
            if (response.Parameters.Length < 2) throw new ATAChannelException("ProcessATACommand: wrong response");
            ATAResult result = (ATAResult)response.Parameters[0];
            transferredBytes = JavaTypeConverter.ToUInt(response.Parameters[1]);
            if (direction == DataDirection.ddIn)
            {
                // Reads need a third parameter holding the received bytes, which are copied into
                // the caller's segment.
                if (response.Parameters.Length < 3) throw new ATAChannelException("ProcessATACommand: wrong response");
                writeData = (byte[])response.Parameters[2];
                Helper.CopyBytesToSegment(writeData, data);
            }
            return result;
        }

        public override void Rescan()
        {
            // On SATA only the master location is rescanned, with DEFAULT_IDENTIFY_TIMEOUT; other
            // ports use the base rescan.
            if (this.Port == PortCommutation.SATA)
            {
                RescanLocation(ATADeviceLocation.dlMaster, DEFAULT_IDENTIFY_TIMEOUT);
            }
            else
            {
                base.Rescan();
            }
        }

        public override void InitChannel(ATADeviceLocation aTADeviceLocation)
        {
            // Emulation is cleared before the base initialization.
            ClearRegistersEmulation();
            base.InitChannel(aTADeviceLocation);
        }

        public override uint ReadSectorDirect(Common.Segment sector)
        {
            if (sector == null) throw new ArgumentNullException("sector");
            // Sends no parameters; the reply must be exactly the transferred count and the sector
            // bytes, which are copied into sector.
            CommandPacket request = CreateCommandPacket("RSD", false, new object[]{  });
            CommandPacket response = Router.Send(request);
            if (response.Parameters.Length != 2) throw new ATAChannelException("ReadSectorDirect: wrong response");
            UInt32 result = JavaTypeConverter.ToUInt(response.Parameters[0]);
            Byte[] data = (Byte[])response.Parameters[1];
            Helper.CopyBytesToSegment(data, sector);
            return result;
        }

        public override uint WriteSectorDirect(Segment sector)
        {
            if (sector == null) throw new ArgumentNullException("sector");
            // The sector's bytes are copied out and sent; the reply must hold exactly the
            // transferred count.
            Byte[] data = Helper.CopyBytesFromSegment(sector);
            CommandPacket request = CreateCommandPacket("WSD", false, new object[] { data });
            CommandPacket response = Router.Send(request);
            if (response.Parameters.Length != 1) throw new ATAChannelException("ReadSectorDirect: wrong response");
            UInt32 transfered = JavaTypeConverter.ToUInt(response.Parameters[0]);
            return transfered;
        }

        public override ATAIdentifyStatus IdentifyDevice(ATADeviceLocation location, int timeout, ref NetFSTools.ATADeviceInfo deviceInfo)
        {
            CommandPacket request = CreateCommandPacket("ID", false, new object[] { location, timeout });
            CommandPacket response = Router.Send(request);
            // The reply must be the identify status plus raw data; only data of 512 bytes or more
            // is mapped onto IdSector, shorter data yields an empty ATADeviceInfo, and the status
            // is returned either way.
            if (response.Parameters.Length != 2) throw new ATAChannelException("IdentifyDevice: wrong response");
            ATAIdentifyStatus identifyResult = (ATAIdentifyStatus)response.Parameters[0];
            Byte[] identifyData = (Byte[])response.Parameters[1];
            if (identifyData.Length >= 512)
            {
                NetFSTools.IdSector sector = (NetFSTools.IdSector)Helper.BytesToStructure(identifyData, typeof(NetFSTools.IdSector));
                deviceInfo = new NetFSTools.ATADeviceInfo(sector);
            }
            else
            {
                deviceInfo = new NetFSTools.ATADeviceInfo();
            }
            return identifyResult;
        }

        public void TurnOffIRQ()
        {
            // 0x02 sets bit 1 of the alternate/device control register, which in ATA is nIEN and
            // disables device interrupts.
            WriteB(IDERegister.irAlt, 0x02);
        }

        public void EmulateStatusBusy()
        {
            // Only monitor reads see this mask.
            __EmulationStatusMask = 0x80;
        }

        public void ClearStatusEmulation()
        {
            __EmulationStatusMask = 0x00;
        }

        public void ClearRegistersEmulation()
        {
            // Delegates to ClearStatusEmulation; the status mask is the only emulation state this
            // channel holds.
            ClearStatusEmulation();
        }
    }
    // end of ATA CHANNEL class

} // end of namespace
