using System;

namespace ATADevices
{
    /// <summary>
    /// Event flags from a reply status, passed to EventsUpdated handlers.
    /// </summary>
    public class GPIOEvents : EventArgs
    {
        /// <summary>
        /// The event bits of a GPIO reply status.
        /// </summary>
        public enum EVT
        {
            /// <summary>
            /// Each value is the status bit tested for that flag.
            /// </summary>
            evt_idecon = 0x20,
            evt_sc = 0x40,
            evt_btn = 0x80
        }

        public bool evt_btn = false;
        public bool evt_sc = false;
        public bool evt_idecon = false;
    }
}
