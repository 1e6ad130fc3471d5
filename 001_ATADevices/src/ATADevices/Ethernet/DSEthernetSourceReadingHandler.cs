/*
 * Route runs for each incoming notification and appends one parsed result under __ResultsLock.
 * GetReadResult runs on the reading side and polls the same list for the entry matching an LBA and
 * block count, removing it when found. StopReading makes pending and later GetReadResult calls
 * give up early.
 */
using System;
using System.Collections.Generic;
using Communication;
using System.Threading;

namespace ATADevices.Ethernet
{
    /// <summary>
    /// This handler collects source reading results received as notifications. Each result is parsed to SCSIResultWithData
    /// and is kept until it is requested by GetReadResult().
    /// </summary>
    public class DSEthernetSourceReadingHandler : IServerNotificationHandler
    {
        private List<SCSIResultWithData> __Results;
        private Object __ResultsLock;
        private bool __Stopped;

        public DSEthernetSourceReadingHandler()
        {
            __Results = new List<SCSIResultWithData>();
            __ResultsLock = new Object();
            __Stopped = false;
        }

        #region IServerNotificationHandler Members
        public CommandPacket Route(CommandPacket command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            // Expected parameters, in order: result code, LBA, time, UID, source power status,
            // target power status and data buffer. UID is parsed but not stored.
            if (command.Parameters.Length != 7)
                throw new NotSupportedException("EthernetSourceReadingHandler: command.Parameters != 7");

            // The byte indexes SCSI_RESULTS, which depends on SCSIResult values being contiguous
            // from zero.
            SCSIResult res = ATADevicesConstants.SCSI_RESULTS[(byte)command.Parameters[0]];
            long LBA = (long)command.Parameters[1];
            int Time = (int)command.Parameters[2];
            long UID = (long)command.Parameters[3];
            byte SrcPowerStatus = (byte)command.Parameters[4];
            byte TrgPowerStatus = (byte)command.Parameters[5];
            byte[] Buffer = (byte[])command.Parameters[6];

            // The block count is derived by integer division of the buffer length by the default
            // sector size, so a partial trailing sector is not counted.
            SCSIResultWithData value = new SCSIResultWithData(res, LBA, Buffer.Length / (int)ATADisk.DefaultSectorSize, Time, SrcPowerStatus, TrgPowerStatus, Buffer);
            lock (__ResultsLock)
            {
                // A final result replaces any earlier Postponed entries for the same LBA and
                // count. The loop runs backwards so RemoveAt does not skip the following element.
                if (value.Result != SCSIResult.Postponed)
                {
                    for (int i = __Results.Count - 1; i >= 0; i--)
                    {
                        if (((__Results[i].LBA == value.LBA) && (__Results[i].LBCount == value.LBCount))
                            && (__Results[i].Result == SCSIResult.Postponed))
                            __Results.RemoveAt(i);
                    }
                }

                __Results.Add(value);
            }

            return null;
        }
        #endregion

        public SCSIResultWithData GetReadResult(long LBA, int LBCount)
        {
            // Polls up to 10000 times, sleeping 1 ms each time, so it waits at least about ten
            // seconds. It returns null on that timeout or once StopReading has been called.
            for (int j = 0; (j < 10000) && !__Stopped; j++)
            {
                lock (__ResultsLock)
                {
                    for (int i = 0; i < __Results.Count; i++)
                    {
                        SCSIResultWithData res = __Results[i];

                        if ((res.LBA == LBA) && (res.LBCount == LBCount))
                        {
                            // Removing the entry means each result is handed out once. The
                            // earliest match in arrival order wins, and that may be a Postponed
                            // entry.
                            __Results.RemoveAt(i);
                            return res;
                        }
                    }
                }

                Thread.Sleep(1);
            }

            return null;
        }

        internal void StopReading()
        {
            __Stopped = true;
        }
    }
}
