/*
 * Immutable record of one SCSI result. It holds the result code, the LBA and block count it
 * concerned, a time value, the raw status and error register bytes, and the data array. Data
 * returns the array that was passed in, so its contents are shared with the creator. Status builds
 * a new ATAStatus from the two stored bytes on each read.
 */
using Communication;
using NetFSTools;
using OSServices;
using Common;
using ATADevices.Ethernet;
using Logger;

namespace ATADevices.Ethernet
{
	public class SCSIResultWithData
	{
		#region ---- Внутреннее состояние ----

		readonly SCSIResult __Result;
		readonly long __Time;
		readonly long __LBA;
		readonly int __LBCount;
		readonly byte[] __Data;
		readonly byte __StatusRegister;
		readonly byte __ErrorRegister;

		#endregion

		#region ---- Конструкторы ----

		public SCSIResultWithData(SCSIResult result, long LBA, int lbCount, long time, byte statusRegister, byte errorRegister, byte[] data)
		{
			__Result = result;
			__Time = time;
			__LBA = LBA;
			__LBCount = lbCount;
			__Data = data;
			__StatusRegister = statusRegister;
			__ErrorRegister = errorRegister;
		}

		#endregion

		#region ---- Открытые интерфейсы ----

		public SCSIResult Result
		{
			get { return __Result; }
		}

		public long Time
		{
			get { return __Time; }
		}

		public long LBA
		{
			get { return __LBA; }
		}

		public int LBCount
		{
			get { return __LBCount; }
		}

		public byte[] Data
		{
			get { return __Data; }
		}

		public ATAStatus Status
		{
			get { return new ATAStatus(__StatusRegister, __ErrorRegister); }
		} 

		#endregion
	}
}
