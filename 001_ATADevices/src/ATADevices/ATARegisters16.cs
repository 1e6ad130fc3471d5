namespace ATADevices
{
    /// <summary>
    /// Class contains registers valuse of the SATA or IDE controller
    /// </summary>
    public class ATARegisters16
    {
        public ATARegisters16()
        {
        }

        /// <summary>
        /// Nine 16-bit slots indexed by IDERegister's numeric value. No mask records which ones
        /// were written.
        /// </summary>
        private ushort[] __Regs = new ushort[9];
        public ushort this[IDERegister reg]
        {
            get
            {
                return this.__Regs[(int)reg];
            }
            set
            {
                this.__Regs[(int)reg] = value;
            }
        }
    }
}
