using Common;
using System.Diagnostics.Contracts;

namespace ATADevices
{
    public delegate void CancelPressNotification();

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
