using System;

namespace ATADevices
{
    public class GPIOEvents : EventArgs
    {
        public bool evt_btn = false;
        public bool evt_sc = false;
        public bool evt_idecon = false;
    }
}
