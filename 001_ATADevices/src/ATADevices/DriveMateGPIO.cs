using System;
using System.Collections.Generic;
using Logger;

namespace ATADevices
{
    /// <summary>
    /// The DriveMate GPIO board (LEDs, buzzer, cancel button, target power and short circuit, port selection, current
    /// measurement), driven through an IGPIODriver (USB bulk, USBXpress or Ethernet). Features are read and written with
    /// GC frames (GetFeature / SetFeature); the events the board reports in its replies are raised as EventOccured.
    /// </summary>
    public class DriveMateGPIO : IDisposable
    {
        /// <summary>
        /// Sounds: repetitions, tone length and pause (10 ms units).
        /// </summary>
        public static byte[] SoundShortBeep = { 1, 10, 0, 0, 0 };
        public static byte[] SoundBeepDual = { 2, 10, 10, 0, 0 };

        private const byte LED_ACTIVITY = 1 << (int)DriveMateGPIOLeds.Led1;
        private const byte LED_ERROR = 1 << (int)DriveMateGPIOLeds.Led2;
        private const byte BUTTON_PRESSED = 0;

        private readonly IGPIODriver __Driver;
        private readonly List<MeasureSamples> __MeasureClients = new List<MeasureSamples>();
        private MeasureJob __MeasureJob;
        private byte __Leds;
        private byte __LastShortCircuit;

        public event EventHandler<GPIOEvents> EventOccured;

        /// <summary>
        /// The target's power changed; evt_btn of the arguments holds the new state (true: powered).
        /// </summary>
        public event EventHandler<GPIOEvents> TargetPowerChanged;

        public DriveMateGPIO(IGPIODriver Driver)
        {
            __Driver = Driver;
            if (__Driver != null)
            {
                __Driver.WellaLinGPIO = this;
                __Driver.EventsUpdated += Driver_EventsUpdated;
            }
        }

        private void Driver_EventsUpdated(object sender, GPIOEvents e)
        {
            if (!e.evt_btn && !e.evt_sc && !e.evt_idecon)
                return;
            EventHandler<GPIOEvents> occured = EventOccured;
            if (occured != null)
                occured(this, e);
            EventHandler<GPIOEvents> power = TargetPowerChanged;
            if (e.evt_idecon && power != null)
                power(this, new GPIOEvents { evt_btn = HDDPower });
        }

        public IGPIODriver Driver
        {
            get { return __Driver; }
        }

        /// <summary>
        /// The sample collectors a measure job feeds.
        /// </summary>
        public List<MeasureSamples> MeasureClients
        {
            get { return __MeasureClients; }
        }

        #region Features

        protected virtual void SetFeature(DriveMateGPIOFeatures Feature, uint Value)
        {
            byte[] reply = new byte[11];
            DriveMateGPIOStatus status = __Driver.ExecuteCommand4(DriveMateGPIOCommands.gcSetFeature, (byte)Feature,
                (byte)Value, (byte)(Value >> 8), (byte)(Value >> 16), (byte)(Value >> 24), ref reply);
            if (status != DriveMateGPIOStatus.gsOK)
                throw new DriveMateGPIOException("Setting GPIO feature " + Feature + " failed: " + status);
        }

        private byte[] GetFeature(DriveMateGPIOFeatures Feature)
        {
            byte[] reply = new byte[11];
            DriveMateGPIOStatus status = __Driver.ExecuteCommand4(DriveMateGPIOCommands.gcGetFeature, (byte)Feature, 0, 0, 0, 0, ref reply);
            if (status != DriveMateGPIOStatus.gsOK)
                throw new DriveMateGPIOException("Reading GPIO feature " + Feature + " failed: " + status);
            return reply;
        }

        protected virtual byte GetFeatureB(DriveMateGPIOFeatures Feature)
        {
            return GetFeature(Feature)[0];
        }

        protected virtual void GetFeatureB2(DriveMateGPIOFeatures Feature, out byte b1, out byte b2)
        {
            byte[] value = GetFeature(Feature);
            b1 = value[0];
            b2 = value[1];
        }

        protected virtual uint GetFeatureD(DriveMateGPIOFeatures Feature)
        {
            return BitConverter.ToUInt32(GetFeature(Feature), 0);
        }

        #endregion

        public virtual DriveMateGPIOStatus Ping()
        {
            byte[] reply = new byte[11];
            return __Driver.ExecuteCommand4(DriveMateGPIOCommands.gcNOP, 0, 0, 0, 0, 0, ref reply);
        }

        public virtual void PlaySound(byte[] sound)
        {
            byte[] reply = new byte[11];
            __Driver.ExecuteCommand4(DriveMateGPIOCommands.gсBeep, sound[0], sound[1], sound[2], sound[3], sound[4], ref reply);
        }

        /// <summary>
        /// Starts reading current samples into MeasureClients every ReportingPeriod ms.
        /// </summary>
        public virtual void StartMeasureJob(int ReportingPeriod, bool DebugMode)
        {
            if (__MeasureJob != null && __MeasureJob.State == Common.ManageableThreadJobState.Working)
                throw new InvalidOperationException("A measure job is running already");
            __Driver.SendStartMeasure(DebugMode);
            __MeasureJob = new MeasureJob(__MeasureClients, __Driver, ReportingPeriod, DebugMode);
            __MeasureJob.Start();
        }

        public virtual void StopMeasureJob()
        {
            if (__MeasureJob == null)
                return;
            __MeasureJob.Stop();
            __MeasureJob.WaitCompletion();
            __MeasureJob = null;
            __Driver.SendStopMeasure();
        }

        /// <summary>
        /// The cancel button is down (the button feature reads 0 while pressed).
        /// </summary>
        public bool Button3Pressed
        {
            get { return GetFeatureB(DriveMateGPIOFeatures.fBtn) == BUTTON_PRESSED; }
        }

        /// <summary>
        /// The cancel button was pressed since it was last read.
        /// </summary>
        public bool Button3AccumulatedPressed
        {
            get
            {
                byte current, accumulated;
                GetFeatureB2(DriveMateGPIOFeatures.fBtn, out current, out accumulated);
                return accumulated == BUTTON_PRESSED;
            }
        }

        /// <summary>
        /// The short circuit status of the target power, as last read.
        /// </summary>
        public byte LastShortCircuit
        {
            get { return __LastShortCircuit; }
        }

        /// <summary>
        /// Reads the power feature: its second byte is the short circuit status.
        /// </summary>
        public byte ShortCircuit
        {
            get
            {
                byte power, shortCircuit;
                GetFeatureB2(DriveMateGPIOFeatures.fPwr, out power, out shortCircuit);
                __LastShortCircuit = shortCircuit;
                return shortCircuit;
            }
        }

        public bool HDDPower
        {
            get
            {
                byte power, shortCircuit;
                GetFeatureB2(DriveMateGPIOFeatures.fPwr, out power, out shortCircuit);
                return power != 0;
            }
        }

        public PortCommutation SelectedPort
        {
            get { return (PortCommutation)GetFeatureB(DriveMateGPIOFeatures.fSATA); }
            set { SetFeature(DriveMateGPIOFeatures.fSATA, (uint)value); }
        }

        public bool ActivityLed
        {
            set { SetLed(LED_ACTIVITY, value); }
        }

        public bool ErrorLed
        {
            set { SetLed(LED_ERROR, value); }
        }

        private void SetLed(byte Led, bool On)
        {
            __Leds = On ? (byte)(__Leds | Led) : (byte)(__Leds & ~Led);
            SetFeature(DriveMateGPIOFeatures.fLED, __Leds);
        }

        /// <summary>
        /// Pulses the bridge reset line.
        /// </summary>
        public void ResetBridge()
        {
            SetFeature(DriveMateGPIOFeatures.fBrst, 1);
            SetFeature(DriveMateGPIOFeatures.fBrst, 0);
        }

        public void Dispose()
        {
            try
            {
                StopMeasureJob();
            }
            catch (DriveMateGPIOException e)
            {
                Log.WriteLine("GPIO", LogSeverity.Error, "Stopping the measure job failed: {0}", e.Message);
            }
            if (__Driver != null)
            {
                __Driver.EventsUpdated -= Driver_EventsUpdated;
                __Driver.Dispose();
            }
            GC.SuppressFinalize(this);
        }
    }
}
