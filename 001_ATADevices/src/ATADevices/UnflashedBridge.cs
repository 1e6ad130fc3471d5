namespace ATADevices
{
    /// <summary>
    /// A DriveMate bridge that still runs the chip's boot firmware (VID 04B4 / PID 8613).
    /// </summary>
    public class UnflashedBridge
    {
    }
}
