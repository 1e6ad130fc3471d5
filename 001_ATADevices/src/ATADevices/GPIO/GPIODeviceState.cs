/*
 * Holds a DeviceState and pushes each change to the GPIO through GPIOHelper.UpdateLeds. An unset
 * state reads as dsIdle, the enum's zero value.
 */
using System;

namespace ATADevices.GPIO
{
    /// <summary>
    /// This class is needed for controlling the user interface and the leds.
    /// State sets the led accordingly.
    /// </summary>
    public class GPIODeviceState
    {
        private DriveMateGPIO __GPIO;

        public GPIODeviceState(DriveMateGPIO gpio)
        {
            if (gpio == null)
                throw new ArgumentNullException("gpio");

            __GPIO = gpio;
        }

        private DeviceState __state;
        public DeviceState State 
        { 
            get 
            { 
                return __state;
            }

            set 
            {
                // The finished sound depends on the old state, so this check must run before
                // __state is overwritten. Moving from dsInProgress to dsSuccess or dsError plays
                // nothing here.
                if (__state == DeviceState.dsInProgress)
                {
                    if ((value == DeviceState.dsIdle)
                        || (value == DeviceState.dsCancelled))
                    {
                        GPIOHelper.PlayOperationFinishedSound(__GPIO);
                    }
                }

                __state = value;
                if (__GPIO != null)
                    GPIOHelper.UpdateLeds(__GPIO, __state);
            }
        }
    }
}
