namespace FwUpdate
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using Logger;
    using System.Windows.Threading;
    using System.Windows.Interop;
    using ATADevices;
    using System.Runtime.InteropServices;
    using InsightDB;
    using MainApplication;
    using MainApplication.GUI;
    using GUILib;
    using Common;

    public partial class wnd_Main : Window
    {
        private const int WM_DEVICECHANGE = 537;

        private DispatcherTimer __RescanTimer;
        private HwndSource __HSource;
        private HwndSourceHook __HSourceHook;
        private bool __Closing = false;

        /// <summary>
        /// Controller state is static, so every instance of this window shares it and it outlives a
        /// closed window.
        /// </summary>
        static private List<ATAController> __HDDControllers;
        static private List<ATAController> __DSControllers;
        static private DSState __DSState = DSState.dsUnitNotFound;
        static private uint __LastNumberOfDevices;
        static private DRMateController __DSController;

        private Dictionary<ATADevice, FamilyIdentify> deviceFamilyDict;
        private ATADevices.FirmwareStamp __CurrentFwStamp;

        public wnd_Main()
        {
            // Generated
            InitializeComponent();

            // Process the HDD bridges
            try
            {
                // Reset the device family dictionary
                deviceFamilyDict = new Dictionary<ATADevice, FamilyIdentify>();
                // Detect IDE controllers and let's see if what we find is loaded
                __HDDControllers = HDCRecognizer.DetectIDEControllers();
            }
            catch
            {
            }

            // Process the DS controllers
            // Check for changes on the WellaLin
            CheckForDSChanges();
            // Generated
            InitializeComponent();
            // Update the state of the WellaLin
            DSUpdateState(__DSState);


            // A new DispatcherTimer is stopped, so no rescan runs until a device-change message or
            // a completed update starts it.
            __RescanTimer = new DispatcherTimer();
            // Half a second: repeated device-change messages keep restarting it, so a burst
            // collapses into one rescan.
            __RescanTimer.Interval = TimeSpan.Parse("0:0:0.5");
            __RescanTimer.Tick += new EventHandler(rescanTimer_Tick);
        }

        /// <summary>
        /// Acts only while a controller is loaded. After a successful update the controllers are
        /// disposed and the state forced to not-found, so the next tick reloads them if GPIOHelper
        /// still reports devices.
        /// </summary>
        private void FwUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (__DSController != null)
            {
                wnd_FirmwareUpdate m_wnd_FirmwareUpdate = new wnd_FirmwareUpdate();
                m_wnd_FirmwareUpdate.CurrentFirmwareStamp = __CurrentFwStamp;
                // Only the first channel is handed over; ReFindWellaLinControllers keeps a
                // controller only if it has at least one channel.
                m_wnd_FirmwareUpdate.ATAChannel = __DSController.Channels[0];
                m_wnd_FirmwareUpdate.Owner = this;
                if (m_wnd_FirmwareUpdate.ShowDialog() == true)
                {
                    if (__DSControllers != null)
                        DisposeControllers(__DSControllers);
                    DSChangeState(DSState.dsUnitNotFound);

                    // Shows the no-device panel right away instead of waiting for the rescan.
                    DSUpdateState(DSState.dsUnitNotFound);
                    __RescanTimer.Start();
                }
            }
        }

        /// <summary>
        /// Function to recheck for a DS, this is called from the rescan timer to 
        /// make sure not to recheck too many times (100+ times per second)
        /// </summary>
        private void CheckForDSChanges()
        {
            // Add a device
            if (GPIOHelper.NumberOfDevices > 0 && __DSState == DSState.dsUnitNotFound)
                ReFindWellaLinControllers();
            // Remove a device
            else if (GPIOHelper.NumberOfDevices == 0 && __DSState == DSState.dsUnitFound)
                ReFindWellaLinControllers();
            else if (GPIOHelper.NumberOfDevices != __LastNumberOfDevices && __DSState == DSState.dsUnitFound)
                ReFindWellaLinControllers();

            // Stored after the checks so the next call compares against the count seen in this
            // call.
            __LastNumberOfDevices = (uint)GPIOHelper.NumberOfDevices;

            // Now also detect UnLoaded controllers
            DetectAndLoadUnflashedBridges();
        }

        private void DetectAndLoadUnflashedBridges()
        {
        }

        /// <summary>
        /// Ownership: a fresh detection list replaces __DSControllers only on a found/not-found
        /// transition, after the old list is disposed. Otherwise the fresh list is disposed and the
        /// loaded controller stays. Any exception forces not-found and leaves the held list as it
        /// was.
        /// </summary>
        private void ReFindWellaLinControllers()
        {
            try
            {
                // Get the current loaded controllers
                List<ATAController> newControllers = HDCRecognizer.DetectDRMateControllers();
                DRMateController newController = null;
                for (int i = 0; i < newControllers.Count; i++)
                {
                    // The null test keeps the first matching controller; later matches are
                    // ignored.
                    if (newControllers[i] is DRMateController && newControllers[i].Channels.Count > 0 && newController == null)
                        newController = newControllers[i] as DRMateController;
                }

                // Filter out bad controllers
                if (IsBadController(newController))
                    newController = null;

                // Check if we already have this controller, if it was wich we
                // do not need to update the state otherwise we do
                if (newController == null && __DSState == DSState.dsUnitFound)
                {
                    // Even when no usable controller is found, the fresh list is kept so the next
                    // transition disposes it.
                    if (__DSControllers != null)
                        DisposeControllers(__DSControllers);
                    __DSControllers = newControllers;
                    __DSController = null;
                    DSChangeState(DSState.dsUnitNotFound);
                }
                // Found a controller, but we didn't have one loaded in memory.
                else if (newController != null && __DSState == DSState.dsUnitNotFound)
                {

                    if (__DSControllers != null)
                        DisposeControllers(__DSControllers);
                    __DSControllers = newControllers;
                    __DSController = newController;
                    DSChangeState(DSState.dsUnitFound);
                }
                // Dispose of our list as we don't need it anymore as we've found the currently
                // loaded controllers
                else
                    DisposeControllers(newControllers);
            }
            catch
            {
                DSChangeState(DSState.dsUnitNotFound);
            }
        }


        /// <summary>
        /// Reads 16 bytes at a fixed ROM offset into a FirmwareStamp. Build = uint.MaxValue marks a
        /// stamp that was not read; on a short read the caller gets false and that sentinel.
        /// </summary>
        private bool GetStamp(DRMateController __DSController, out ATADevices.FirmwareStamp firmwareStamp)
        {
            firmwareStamp = new ATADevices.FirmwareStamp();
            firmwareStamp.Build = uint.MaxValue;

            Segment sts = new Segment(16);
            uint bytesReturned = 0;
            (__DSController.Channels[0] as DRMateChannel).ReadFirmware(sts, 0x3EF0, 16, out bytesReturned);
            Logger.Log.WriteLine("GPIO", LogSeverity.Verbose, String.Format("{0} bytes returned from rom", bytesReturned), new Object[0]);

            // The structure is marshalled only when all 16 requested bytes arrived.
            if (bytesReturned == 16)
            {
                firmwareStamp = (ATADevices.FirmwareStamp)Marshal.PtrToStructure(sts.Data, typeof(ATADevices.FirmwareStamp));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Function to check if a controller 'seems' to be properly loaded
        /// </summary>
        /// <param name="newController"></param>
        /// <returns></returns>
        private static bool IsBadController(DRMateController newController)
        {
            // Null counts as bad, so "nothing found" and "unusable" take the same path in the
            // caller. Any channel that is not a DRMateChannel, or that lacks DriveMate or
            // DefaultGPIO, makes the whole controller bad.
            if (newController == null)
                return true;
            if (newController.Channels == null)
                return true;
            for (int i = 0; i < newController.Channels.Count; i++)
            {
                DRMateChannel dc = newController.Channels[i] as DRMateChannel;
                if (dc == null || dc.DriveMate == null || dc.DriveMate.DefaultGPIO == null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Function to dispose SD controllers
        /// </summary>
        /// <param name="newControllers"></param>
        private static void DisposeControllers(List<ATAController> newControllers)
        {
            // Only the DriveMate of DRMateController entries is disposed; other controller types
            // in the list are left alone.
            for (int i = 0; i < newControllers.Count; i++)
            {
                if (newControllers[i] is DRMateController)
                {
                    (newControllers[i] as DRMateController).DriveMate.Dispose();
                }
            }
        }


        /// <summary>
        /// Event handler for a timer to check if the DS status has changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void rescanTimer_Tick(object sender, EventArgs e)
        {
            // Each tick is a one-shot rescan; only a new device-change message or a completed
            // update restarts it.
            __RescanTimer.Stop();

            if (__Closing)
                return;

            // The UI is refreshed only when the state changed, so unchanged rescans don't re-read
            // the firmware stamp.
            var temp = __DSState;

            // Re-scan for a wellalin
            CheckForDSChanges();

            if (temp != __DSState)
                DSUpdateState(__DSState);
        }

        /// <summary>
        /// Overridden to allow us to react to WM_DEVICECHAGE
        /// </summary>
        /// <param name="e"></param>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The window has an HWND from this point on; earlier, FromVisual yields no HwndSource.
            __HSource = PresentationSource.FromVisual(this) as HwndSource;

            if (__HSource != null)
            {
                __HSourceHook = new HwndSourceHook(WndMessageReceived);
                __HSource.AddHook(__HSourceHook);
            }
        }



        protected override void OnActivated(EventArgs e)
        {
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Stops pending rescans; __Closing also turns later ticks and window messages into
            // no-ops.
            if (__RescanTimer.IsEnabled)
                __RescanTimer.Stop();

            base.OnClosing(e);

            __Closing = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unhooked so WndMessageReceived is no longer called for this window after it closes.
            if (__HSource != null && __HSourceHook != null)
                __HSource.RemoveHook(__HSourceHook);
        }

        private IntPtr WndMessageReceived(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (__Closing)
                return IntPtr.Zero;

            if (msg == WM_DEVICECHANGE)
            {
                // Retrigger the rescan timer, this way the drivers should have reacted to
                // the WM_DEVICECHANGE and be ready for us to query to see that they are 
                // working.

                if (__RescanTimer.IsEnabled)
                    __RescanTimer.Stop();
                __RescanTimer.Start();
            }

            // handled stays false, so the message still reaches other hooks and default
            // processing.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Starts from the no-device panel. The device panel appears only when the state is found,
        /// a controller is loaded and its stamp reads in full. It also refreshes __CurrentFwStamp,
        /// which FwUpdate_Click passes on.
        /// </summary>
        private void DSUpdateState(DSState newDSState)
        {
            gdDeviceFound.Visibility = Visibility.Hidden;
            gdNoDevice.Visibility = Visibility.Visible;

            if (newDSState == DSState.dsUnitFound && __DSController != null)
            {
                gdNoDevice.Visibility = Visibility.Hidden;
                if (!GetStamp(__DSController, out __CurrentFwStamp))
                {
                    gdDeviceFound.Visibility = Visibility.Hidden;
                    gdNoDevice.Visibility = Visibility.Visible;
                    return;
                }
                else
                {
                    gdDeviceFound.Visibility = Visibility.Visible;
                    tbFwVersion.Text = MiscUtils.FwVersionToString(__CurrentFwStamp.Version);
                }
            }
        }

        /// <summary>
        /// Writes only the shared state; the panels change only through DSUpdateState.
        /// </summary>
        private static void DSChangeState(DSState newDSState)
        {
            __DSState = newDSState;
        }

    }

    enum DSState
    {
        dsUnitNotFound,
        dsUnitFound,
    };

}
