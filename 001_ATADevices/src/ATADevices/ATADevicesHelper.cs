/*
 * Translates result codes between the ATA, SCSI and read/write result enums using switch
 * statements. For ok, the two timeouts and user abort, the direct ATA-to-ReadWriteResult overload
 * gives the same answer as going ATA to SCSI and then SCSI to ReadWriteResult. For example,
 * ataDRQTimeout becomes Timeout by either route.
 */
using System;

namespace ATADevices
{
  public static class ATADevicesHelper
  {
    /// <summary>
    /// Both timeout kinds, RDY and DRQ, collapse into scsiTimeout. Any ATA code other than ok, the
    /// two timeouts and user abort falls into the default branch and becomes scsiError.
    /// </summary>
    public static SCSIResult ConvertToSCSIResult(ATAResult ataResult)
    {
      SCSIResult result;
      switch(ataResult)
      {
        case ATAResult.ataOk:
          result = SCSIResult.scsiOk;
          break;
        case ATAResult.ataRDYTimeout :
        case ATAResult.ataDRQTimeout:
          result = SCSIResult.scsiTimeout;
          break;
        case ATAResult.ataUserAborted:
          result = SCSIResult.scsiAborted;
          break;
        default:
          result = SCSIResult.scsiError;
          break;
      }
      return result;
    }

    /// <summary>
    /// Uses the same grouping as ConvertToSCSIResult, so every unlisted ATA code becomes Error
    /// rather than throwing.
    /// </summary>
    public static ReadWriteResult ConvertToReadWriteResult(ATAResult ataResult)
    {
      ReadWriteResult result;
      switch (ataResult)
      {
        case ATAResult.ataOk:
          result = ReadWriteResult.OK;
          break;
        case ATAResult.ataRDYTimeout:
        case ATAResult.ataDRQTimeout:
          result = ReadWriteResult.Timeout;
          break;
        case ATAResult.ataUserAborted:
          result = ReadWriteResult.Aborted;
          break;
        default:
          result = ReadWriteResult.Error;
          break;
      }
      return result;
    }

    /// <summary>
    /// Unlike the ATA overloads, this one has no catch-all. Each listed SCSI code has its own
    /// ReadWriteResult, and any other value throws NotSupportedException.
    /// </summary>
    public static ReadWriteResult ConvertToReadWriteResult(SCSIResult scsiResult)
    {
      ReadWriteResult result;
      switch (scsiResult)
      {
        case SCSIResult.scsiOk:
          result = ReadWriteResult.OK;
          break;
        case SCSIResult.scsiError:
          result = ReadWriteResult.Error;
          break;
        case SCSIResult.scsiTimeout:
          result = ReadWriteResult.Timeout;
          break;
        case SCSIResult.scsiLinuxDeviceDisabled:
          result = ReadWriteResult.ErrorLinuxDeviceDisabled;
          break;
        case SCSIResult.scsiAborted:
          result = ReadWriteResult.Aborted;
          break;
        case SCSIResult.sourcePowerOff:
          result = ReadWriteResult.ErrorSourcePowerOff;
          break;
        case SCSIResult.targetPowerOff:
          result = ReadWriteResult.ErrorTargetPowerOff;
          break;
        case SCSIResult.Postponed:
          result = ReadWriteResult.Postponed;
          break;
        default:
          throw new NotSupportedException("SCSIResult" + scsiResult.ToString());
      }
      return result;
    }
  }
}
