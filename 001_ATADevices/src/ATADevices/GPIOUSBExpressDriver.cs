/*
 * Carries the base class's GPIO reads and writes over one USBXpress device, which it owns. The
 * constructor applies the base read and write timeouts and calls FlushBuffers(true, true).
 * EnumDrivers yields one driver per counted device. Any nonzero device status becomes a
 * USBExpressException, so both overrides return zero whenever they return at all.
 */
using System.Collections.Generic;
using Common;

namespace ATADevices
{
    /// <summary>
    /// The GPIO protocol (GC/GR frames) over a USBXpress device.
    /// </summary>
    public class GPIOUSBExpressDriver : GPIOBulkDriverBase
    {
        private readonly USBExpressDevice __Device;

        public GPIOUSBExpressDriver(USBExpressDevice Device)
        {
            __Device = Device;
            __Device.SetTimeouts(__ReadTimeout, __WriteTimeout);
            FlushBuffers(true, true);
        }

        public static IEnumerable<IGPIODriver> EnumDrivers()
        {
            uint count = USBExpressDevice.NumberOfDevices;
            // The count is read once, before the loop; each driver wraps a new USBExpressDevice
            // for index i, made only as the caller iterates.
            for (uint i = 0; i < count; i++)
                yield return new GPIOUSBExpressDriver(new USBExpressDevice(i));
        }

        protected override uint ReadFromGPIO(Segment replyBuffer, ref uint Bytes)
        {
            uint error = __Device.Read(replyBuffer, ref Bytes);
            if (error != 0)
                throw new USBExpressException("read failed", __Device, error);
            return error;
        }

        protected override uint WriteToGPIO(Segment commandBuffer, ref uint Bytes)
        {
            uint error = __Device.Write(commandBuffer, ref Bytes);
            if (error != 0)
                throw new USBExpressException("write failed", __Device, error);
            return error;
        }

        public override void Dispose()
        {
            // Releases the owned device first, then runs the base class's disposal.
            __Device.Dispose();
            base.Dispose();
        }
    }
}
