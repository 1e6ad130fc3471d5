/*
 * Decodes an ATA status byte and error byte into named flags, then judges the combination. IsValid
 * rejects bit patterns that a live device does not present. IsSuspicious adds fault and the
 * not-busy, not-ready, no-DRSC case. IsReady requires a valid, idle, ready status. ToString and
 * Equals cover all fourteen flags, so two statuses compare equal exactly when every decoded bit
 * matches.
 */
using System;
using System.Diagnostics.Contracts;

namespace ATADevices
{
    public class ATAStatus
    {
        public readonly bool error;
        public readonly bool index;
        public readonly bool corr;
        public readonly bool dreq;
        public readonly bool drsc;
        public readonly bool fault;
        public readonly bool ready;
        public readonly bool busy;

        public readonly bool eramnf;
        public readonly bool ert0nf;
        public readonly bool erabrt;
        public readonly bool eridnf;
        public readonly bool erunc;
        public readonly bool erbbk;

        public ATAStatus()
        {
            //all false
        }
        /// <summary>
        /// Status bits 0 through 7 map in order to error, index, corr, dreq, drsc, fault, ready and
        /// busy.
        /// </summary>
        public ATAStatus(byte reg_alt_value, byte reg_error)
        {
            error = ((reg_alt_value & 0x01) != 0);
            index = ((reg_alt_value & 0x02) != 0);
            corr = ((reg_alt_value & 0x04) != 0);
            dreq = ((reg_alt_value & 0x08) != 0);
            drsc = ((reg_alt_value & 0x10) != 0);
            fault = ((reg_alt_value & 0x20) != 0);
            ready = ((reg_alt_value & 0x40) != 0);
            busy = ((reg_alt_value & 0x80) != 0);

            // Only error-register bits 0, 1, 2, 4, 6 and 7 are decoded; bits 3 and 5 are ignored.
            eramnf = ((reg_error & 0x01) != 0);
            ert0nf = ((reg_error & 0x02) != 0);
            erabrt = ((reg_error & 0x04) != 0);
            eridnf = ((reg_error & 0x10) != 0);
            erunc = ((reg_error & 0x40) != 0);
            erbbk = ((reg_error & 0x80) != 0);
        }
        /// <summary>
        /// Produces "[ERR: 0; INDX: 0; ...]", with one 0/1 entry per flag in declaration order.
        /// </summary>
        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);

            String s = "[";
            if (error)
                s += "ERR: 1; ";
            else
                s += "ERR: 0; ";
            if (index)
                s += "INDX: 1; ";
            else
                s += "INDX: 0; ";
            if (corr)
                s += "CORR: 1; ";
            else
                s += "CORR: 0; ";
            if (dreq)
                s += "DRQ: 1; ";
            else
                s += "DRQ: 0; ";
            if (drsc)
                s += "DRSC: 1; ";
            else
                s += "DRSC: 0; ";
            if (fault)
                s += "WRFLT: 1; ";
            else
                s += "WRFLT: 0; ";

            if (ready)
                s += "RDY: 1; ";
            else
                s += "RDY: 0; ";

            if (busy)
                s += "BSY: 1; ";
            else
                s += "BSY: 0; ";

            if (eramnf)
                s += "ERAMNF: 1; ";
            else
                s += "ERAMNF: 0; ";

            if (ert0nf)
                s += "ERT0NF: 1; ";
            else
                s += "ERT0NF: 0; ";

            if (erabrt)
                s += "ERABRT: 1; ";
            else
                s += "ERABRT: 0; ";

            if (eridnf)
                s += "ERIDNF: 1; ";
            else
                s += "ERIDNF: 0; ";

            if (erunc)
                s += "ERUNC: 1; ";
            else
                s += "ERUNC: 0; ";

            if (erbbk)
                s += "ERICRC: 1; ";
            else
                s += "ERICRC: 0; ";

            return s + "]";
        }
        public bool IsSuspiсious()
        {
            // An invalid status counts as suspicious before any other check.
            if (!IsValid())
                return true;

            if (!busy && !ready && !drsc)
                return true;

            if (fault)
                return true;

            return false;
        }
        public bool IsValid()
        {
            //wrong DRDY and DSC
            if (corr && fault && ready && drsc && busy) //all 1
                return false;

            // The second pattern rejects status 0x00, and the last rejects exactly 0x60 (fault and
            // ready alone). Status 0x40 (ready without drsc, not busy) is rejected as X10X, while
            // 0x80 (busy only) passes.
            if ((corr && fault && ready && drsc && dreq && index) //1111111
                || (!corr && !drsc && !ready && !busy)  //0000
                || (ready && !drsc && !busy) //X10X
                || (!ready && drsc && !busy) //X01X
                || (fault && ready && !busy && !corr && !dreq && !drsc && !error && !index)) //1
                return false;
            return true;
        }
        public bool IsReady()
        {
            // Status 0x50 (ready and drsc) is valid and ready. Status 0xD0 is not ready, because
            // busy is set.
            return !busy && ready && drsc && IsValid();
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            // Exact type comparison, so an instance of a derived class never equals a plain
            // ATAStatus.
            if (obj.GetType() != this.GetType())
                return false;

            ATAStatus other = (ATAStatus)obj;

            bool result =
            this.busy == other.busy &&
            this.corr == other.corr &&
            this.dreq == other.dreq &&
            this.drsc == other.drsc &&
            this.erabrt == other.erabrt &&
            this.eramnf == other.eramnf &&
            this.erbbk == other.erbbk &&
            this.eridnf == other.eridnf &&
            this.error == other.error &&
            this.ert0nf == other.ert0nf &&
            this.erunc == other.erunc &&
            this.index == other.index &&
            this.ready == other.ready &&
            this.fault == other.fault;

            return result;
        }
    }
}
