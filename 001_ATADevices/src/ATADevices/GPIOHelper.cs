/*
 * Drives the bridge GPIO from device state: two LEDs reflect whether work is running or failed,
 * and beeps mark cancel and finish. The cancel beep records a timestamp in shared static state. A
 * finish within 1 s of it waits out the remainder and plays a short beep instead of the dual beep,
 * so the two sounds do not overlap. Every method does nothing when given a null GPIO.
 */
using System.Linq;

namespace ATADevices
{
    /// <summary>
    /// Helper class for control leds, play sounds by enum value.
    /// </summary>
    public static class GPIOHelper
    {
        /// <summary>
        /// Performance-counter value of the last cancel beep, read by `PlayOperationFinishedSound`.
        /// </summary>
        private static long __CancelSoundPlayedTime;

        /// <summary>
        /// Retrive number of device from all types of devices.
        /// </summary>
        public static int NumberOfDevices
        {
            // Sum of the device counts of both driver types.
            get { return ((int)USBExpressDevice.NumberOfDevices + GPIOBulkDriver.DeviceCount); }            
        }        

        public static void UpdateLeds(DriveMateGPIO gpio, DeviceState state)
        {
            if (gpio == null)
                return;

            // Only `dsInProgress` lights the activity LED and only `dsError` lights the error LED;
            // every other state, listed or not, turns both off.
            switch (state)
            {
                case DeviceState.dsIdle:
                    {
                        gpio.ActivityLed = false;
                        gpio.ErrorLed = false;
                        break;
                    }
                case DeviceState.dsInProgress:
                    {
                        gpio.ActivityLed = true;
                        gpio.ErrorLed = false;
                        break;
                    }
                case DeviceState.dsError:
                    {
                        gpio.ActivityLed = false;
                        gpio.ErrorLed = true;
                        break;
                    }
                case DeviceState.dsCancelled:
                    {
                        gpio.ActivityLed = false;
                        gpio.ErrorLed = false;
                        break;
                    }
                case DeviceState.dsInPause:
                    {
                        gpio.ActivityLed = false;
                        gpio.ErrorLed = false;
                        break;
                    }
                default:
                    {
                        gpio.ActivityLed = false;
                        gpio.ErrorLed = false;
                        break;
                    }
            }
        }

        public static void PlayOperationFinishedSound(DriveMateGPIO gpio)
        {
            if (gpio == null)
                return;

            // Example: a finish 300 ms after a cancel sleeps 700 ms on the calling thread, then
            // plays a short beep.
            long diff = Timers.PerformanceDifferenceMs(__CancelSoundPlayedTime);
            if (diff < 1000)
            {
                System.Threading.Thread.Sleep((int)(1000 - diff));
                gpio.PlaySound(DriveMateGPIO.SoundShortBeep);
            }
            else
                gpio.PlaySound(DriveMateGPIO.SoundBeepDual);
        }

        public static void PlayBtnCancelSound(DriveMateGPIO gpio)
        {
            if (gpio == null)
                return;  

            __CancelSoundPlayedTime = Timers.GetPerformanceCounter();            
            gpio.PlaySound(DriveMateGPIO.SoundShortBeep);
        }          
    }
}
