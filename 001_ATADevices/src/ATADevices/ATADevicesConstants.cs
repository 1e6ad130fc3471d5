/*
 * Caches every SCSIResult value in an array, in the order Enum.GetValues returns them, so a
 * numeric result code indexes its enum value.
 */
using System;

namespace ATADevices
{
    public static class ATADevicesConstants
    {
        public readonly static SCSIResult[] SCSI_RESULTS;

        static ATADevicesConstants()
        {
            Array arr = Enum.GetValues(typeof(SCSIResult));
            SCSI_RESULTS = new SCSIResult[arr.Length];
            for (int i = 0; i < arr.Length; i++)
                SCSI_RESULTS[i] = (SCSIResult)arr.GetValue(i);
        }
    }
}
