/*
 * Collects register values for ATAChannel.ProcessATACommand and records in RegMask which registers
 * were assigned, one bit per IDERegister value.
 */
namespace ATADevices
{
    /// <summary>
    /// Class contains registers valuse of the SATA or IDE controller
    /// It is used in ATAChannel.ProcessATACommand
    /// </summary>
    public class ATARegisters
    {        
        private ushort __RegsMask;
        private byte[] __Regs = new byte[9];

        public byte this[IDERegister reg]
        {
            get
            {
                return __Regs[(int)reg];
            }
            set
            {
                __Regs[(int)reg] = value;
                // Only the indexer sets mask bits; writes made through the array returned by Regs
                // leave RegMask unchanged.
                __RegsMask |= (ushort)(1 << (int)reg);
            }
        }

        public byte[] Regs
        {
            get
            {
                return __Regs;
            }
        }

        public ushort RegMask
        {
            get
            {
                return __RegsMask;
            }
        }

        public byte DriveMateCompatibleRegMask
        {
            get
            {
                // Keeps mask bits 1-7, drops bit 0 (ir0) and moves bit 8 (irAlt) into bit 0. For
                // example, setting ir2 and irAlt gives mask 0x104 and returns 0x05, while setting
                // only ir0 returns 0.
                byte res = (byte)((__RegsMask)&0xfe);
                if ((__RegsMask&(1<<8)) == (1<<8))
                    res = (byte)(res | 0x1);

                return res;
            }
        }
    }
}
