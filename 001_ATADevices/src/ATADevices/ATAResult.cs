/*
 * Outcomes an ATA command can end with; ATAInvalidChannel.ProcessATACommand always yields ataERR.
 */
using Common;
using System.Diagnostics.Contracts;

namespace ATADevices
{

    public enum ATAResult
    {
        ataOk,
        ataRDYTimeout,
        ataDRQTimeout,
        ataERR,
        ataUserAborted,
        ataHangUp,
    }
}
