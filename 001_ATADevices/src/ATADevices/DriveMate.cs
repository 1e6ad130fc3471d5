/*
 * Wraps a USB device and creates an MSCBridge for each interface whose protocol is 80. It collects
 * GPIO drivers, trying bulk drivers first and USBExpress drivers only if none were found. The
 * first GPIO is the default. When one exists, the constructor pings it, starts a 250 ms polling
 * timer and subscribes to its events to raise CancelPressed and ShortCircuit. Dispose stops the
 * timer under a lock shared with the timer handler, then disposes the GPIOs and bridges.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using OSServices;
using OSServices.SetupAPI;
using System.Threading;
using ATADevices.GPIO;
using Logger;

namespace ATADevices
{
    public delegate void CancelPressNotification();
    public delegate void ShortCircuitStatusNotificationDelegate(byte ScStatus);

    public class DriveMate : USBDevice, IDisposable
    {
        public event CancelPressNotification CancelPressed;
        public event ShortCircuitStatusNotificationDelegate ShortCircuit;

        private List<MSCBridge> __Briges;
        private List<DriveMateGPIO> __GPIOs;
        private ReadOnlyCollection<MSCBridge> __BrigesRO;
        private ReadOnlyCollection<DriveMateGPIO> __GPIOsRO;
        private DevInterfaceInfo __DeviceInterfaceInfo;
        private GPIODeviceState __DeviceState;

        /// <summary>
        /// Forwards to the GPIODeviceState built from DefaultGPIO at the end of the constructor.
        /// </summary>
        public DeviceState DeviceState
        {
            get
            {
                return __DeviceState.State;
            }
            set
            {
                __DeviceState.State = value;
            }
        }


        public DriveMate(DevInterfaceInfo DeviceInterfaceInfo)
            : base(DeviceInterfaceInfo.DevicePath)
        {
            __DeviceInterfaceInfo = DeviceInterfaceInfo;
            __Briges = new List<MSCBridge>();
            __GPIOs = new List<DriveMateGPIO>();

            foreach (byte ifNum in DeviceInformation.InterfaceInfos.Keys)
            {
                USB_INTERFACE_DESCRIPTOR iDesc = DeviceInformation.InterfaceInfos[ifNum];
                // Only interfaces with protocol 80 become bridges; each bridge gets the interface
                // number from its descriptor.
                if (iDesc.bInterfaceProtocol == 80)
                    __Briges.Add(new MSCBridge(this, iDesc.bInterfaceNumber));
            }
            __BrigesRO = __Briges.AsReadOnly();

            foreach (IGPIODriver driver in GPIOBulkDriver.EnumDrivers())
            {
                __GPIOs.Add(new DriveMateGPIO(driver));
            }

            // USBExpress drivers are enumerated only when no bulk driver was found, so the list
            // never mixes both kinds.
            if(__GPIOs.Count == 0)
                foreach (IGPIODriver driver in GPIOUSBExpressDriver.EnumDrivers())
                {
                    __GPIOs.Add(new DriveMateGPIO(driver));
                }

            __GPIOsRO = __GPIOs.AsReadOnly();

            // When no GPIO is found, there is no ping, timer start or event hookup, and
            // GPIODeviceState receives null.
            if (DefaultGPIO != null)
            {
                // A GPIO that fails the ping makes the constructor throw. HDCRecognizer catches
                // this and skips the device.
                if (DefaultGPIO.Ping() != DriveMateGPIOStatus.gsOK)
                    throw new DriveMateGPIOException("GPIO is not responding...");

                checkCancelTimer.Elapsed += new System.Timers.ElapsedEventHandler(checkCancelTimer_Elapsed);
                checkCancelTimer.Start();

                DefaultGPIO.EventOccured += new EventHandler<GPIOEvents>(DefaultGPIO_EventOccured);
            }

            __DeviceState = new GPIODeviceState(DefaultGPIO);
        }

        public const int SHORT_CIRCUIT_NOTIFICATION_INTERVAL = 1350; // Updates 1w per sec, we need additional 350 ms to be sure reciev 2 events
        /// <summary>
        /// Performance-counter stamp of the previous short-circuit event; it starts at 0.
        /// </summary>
        long __LastSCEventTime;

        private void DefaultGPIO_EventOccured(object sender, GPIOEvents e)
        {
            // A button event raises CancelPressed when button 3 is not pressed, or when its
            // accumulated-press flag is set.
            if (e.evt_btn)
            {
                bool doCancel = false;
                if (!DefaultGPIO.Button3Pressed)
                    doCancel = true;
                else
                    if (DefaultGPIO.Button3AccumulatedPressed)
                        doCancel = true;
                if (doCancel)
                {
                    Log.WriteLine("GPIO", LogSeverity.Info, @"Cancel button pressed");
                    if (CancelPressed != null)
                        CancelPressed();
                }
            }
            if (e.evt_sc)
            {
                // A short circuit is reported only if the previous short-circuit event came less
                // than 1350 ms earlier. Each event stamps the time, so with events at 0 ms and
                // 1000 ms the second is reported, and with events 2000 ms apart it is not.
                if (Timers.PerformanceDifferenceMs(__LastSCEventTime) < SHORT_CIRCUIT_NOTIFICATION_INTERVAL)
                {
                    Log.WriteLine("GPIO", LogSeverity.Info, "Short circuit: {0}", DefaultGPIO.LastShortCircuit);
                    if (ShortCircuit != null)
                        ShortCircuit(DefaultGPIO.LastShortCircuit);
                }
                __LastSCEventTime = Timers.GetPerformanceCounter();
            }
        }

        public override void Dispose()
        {
            // Setting __Disposed under the lock the handler takes guarantees two things. A handler
            // already inside the lock finishes its GPIO read before the GPIOs are disposed, and a
            // handler that enters later returns at once.
            lock (checkCancelTimer)
            {
                __Disposed = true;
                checkCancelTimer.Stop();
            }

            base.Dispose();

            // Disposes and removes GPIOs from last to first, so indexes stay valid while the list
            // shrinks.
            for (int i = (__GPIOs == null ? 0 : __GPIOs.Count) - 1; i >= 0; i--)
            {
                __GPIOs[i].Dispose();
                __GPIOs.Remove(__GPIOs[i]);
            }
            if (__Briges != null) __Briges.ForEach(b => b.Dispose());

            GC.SuppressFinalize(this);

            base.Dispose();
        }





        /// <summary>
        /// Started in the constructor only when a default GPIO exists; Dispose stops it.
        /// </summary>
        System.Timers.Timer checkCancelTimer = new System.Timers.Timer(250);
        // Set by Dispose (under the timer's lock): the timer neither reads the GPIOs nor starts again.
        volatile bool __Disposed;

        // If user removed device latest time while we enumerate resources - exception will rised while
        // trying to ping GPIO (driver will return error)
        private void checkCancelTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping first keeps ticks from overlapping while the GPIO is read; the timer is
            // restarted afterwards unless disposed.
            checkCancelTimer.Stop();
            try
            {
                lock (checkCancelTimer)
                {
                    if (__Disposed)
                        return;
                    // Reading ShortCircuit is the whole poll and its value is discarded. A
                    // USBExpressException from the read only skips to the restart.
                    var shortCircuit = DefaultGPIO.ShortCircuit;
                }
            }
            catch (USBExpressException)
            {
                if (!__Disposed)
                    checkCancelTimer.Start();
                return;
            }
            if (!__Disposed)
                checkCancelTimer.Start();
        }

        /// <summary>
        /// The finalizer runs Dispose. Dispose calls GC.SuppressFinalize, so an object disposed
        /// explicitly is not finalized afterwards.
        /// </summary>
        ~DriveMate()
        {
            Dispose();
        }

        #region Properties

        public ReadOnlyCollection<DriveMateGPIO> GPIOs
        {
            get { return __GPIOsRO; }
        }

        public ReadOnlyCollection<MSCBridge> Briges
        {
            get { return __BrigesRO; }
        }

        public DevInterfaceInfo DeviceInterfaceInfo
        {
            get { return __DeviceInterfaceInfo; }
        }

        #endregion

        /// <summary>
        /// First GPIO in the list, or null when there is none. ResetBridge needs a GPIO to exist.
        /// </summary>
        public DriveMateGPIO DefaultGPIO
        {
            get { return (__GPIOs.Count != 0) ? __GPIOs[0] : null;}
        }

        #region Methods
        public void ResetBridge()
        {
            DefaultGPIO.ResetBridge();
        }

        #endregion
    }
}
