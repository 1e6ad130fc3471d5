/*
 * Builds ATA register sets and data buffers for device configuration overlay, max-address,
 * security, SMART, verify, sector read/write, long-sector, SCT log and power/feature commands.
 * Each method hands them to ATAChannel.ProcessATACommand with a Segment, a data direction and an
 * expected byte count, then reads result registers back from the channel where needed. LBA48
 * commands are issued as two calls: the high-order address bytes first, then the low-order bytes
 * together with the command byte. Several of these pairs, and the security and verify commands,
 * run under one static lock. LBA28 transfers above 256 sectors are split into chunks. Long-sector
 * reads and bad-sector creation try an LBA28 command first and fall back to SCT access through
 * SMART log pages.
 */
using System;
using Common;

namespace ATADevices
{
	/// <summary>Implementation of base ATA commands</summary>
	public static class ATASpecification
	{
		#region Constanst

		/// <summary>
		/// Most commands here use this timeout. ReadVerify, sector I/O, long reads and SCT calls
		/// take the caller's timeout instead, SetFeature uses 2000 and SecurityEraseUnit uses its
		/// own value.
		/// </summary>
		public const int DEFAULT_TIMEOUT = 40000;
		/// <summary>
		/// 0xfffffff is 268,435,455, the largest value 28 bits can hold. MakeBad and ReadLong try
		/// their LBA28 command only for sectors at or below it; higher sectors go straight to SCT.
		/// </summary>
		public const long MAX_LBA28_SECTOR = 0xfffffffL;
		/// <summary>
		/// Static and shared by every caller of this class. It is held by the two-step LBA48
		/// sequences, both verify commands and every security command except erase unit, so those
		/// calls cannot interleave with one another.
		/// </summary>
		static object lockObject = new object();//for multiple execute commands

		#endregion

		#region Public routines

		/// <summary>
		/// Spreads a 28-bit address over ir3–ir6. Example: lba 0x0ABCDEF1 with device_no 1 gives
		/// ir3=0xF1, ir4=0xDE, ir5=0xBC and ir6=0x0A|0x10|0xE0=0xFA. Address bits 28–31 are dropped
		/// by the 0x0f mask.
		/// </summary>
		public static void PutLBA28TORegs(uint lba, byte device_no, ref ATARegisters regs)
		{
			regs[IDERegister.ir3] = (byte)(lba & 0xff);
			regs[IDERegister.ir4] = (byte)((lba >> 8) & 0xff);
			regs[IDERegister.ir5] = (byte)((lba >> 16) & 0xff);
			regs[IDERegister.ir6] = (byte)(
				((lba >> 24) & 0x0f) |
				(byte)(device_no << 4) | 0xe0
				);
		}

		/// <summary>
		/// Sends the overlay command with the identify feature and reads one 512-byte block in. On
		/// any non-ok result identify is a default-constructed value, so the out parameter is
		/// always assigned.
		/// </summary>
		public static ATAResult DeviceConfigurationIdentify(
		  ATAChannel Channel, ATADeviceLocation Location,
		  out DeviceConfigurationIdentifySector identify
		  )
		{
			uint Tmp = 0;
			// Zeroed so that a short or failed transfer leaves no stale memory in the block.
			Segment sSeg = new Segment(ATAConvertation.sATAData512Size);
			sSeg.FillZero();
			ATARegisters R = new ATARegisters();
			R[IDERegister.ir1] = (byte)ATAFeatures.atafDeviceConfigurationIdentify;
			// 0xa0 and 0xb0 differ only in bit 4, which selects the device. The same pair recurs
			// in the other overlay and security commands.
			if (Location == ATADeviceLocation.dlMaster)
				R[IDERegister.ir6] = 0xa0;
			else
				R[IDERegister.ir6] = 0xb0;
			R[IDERegister.ir7] = (byte)ATACommands.atacDeviceConfigurationOverlay;
			ATAResult Result = Channel.ProcessATACommand(
				R, sSeg, DataDirection.ddIn, DEFAULT_TIMEOUT, 
				ATAConvertation.sATAData512Size, ref Tmp);
			if (Result != ATAResult.ataOk)
			{
				identify = new DeviceConfigurationIdentifySector();
			}
			else
			{
				identify =(DeviceConfigurationIdentifySector)System.Runtime.InteropServices.Marshal.PtrToStructure(
					sSeg.Data, typeof(DeviceConfigurationIdentifySector));
			}
			DeviceConfigurationIdentifySector.CalculateChecksum(sSeg);
			return Result;
		}

		/// <summary>
		/// Return convention: -1 when the command succeeds. On failure it returns a 24-bit value
		/// read back from ir3 (bits 16–23), ir4 (bits 8–15) and ir5 (bits 0–7).
		/// </summary>
		public static int DeviceConfigurationSet(ATAChannel Channel,
		  ATADeviceLocation Location, DeviceConfigurationIdentifySector config)
		{
			uint Tmp = 0;
			Segment sSeg = new Segment(ATAConvertation.sATADataSectorSize);
			System.Runtime.InteropServices.Marshal.StructureToPtr(config, sSeg.Data, false);
			// The checksum is computed over the buffer after the structure has been marshalled
			// into it and before it is sent, so it covers the final bytes.
			DeviceConfigurationIdentifySector.CalculateChecksum(sSeg);
			ATARegisters Regs = new ATARegisters();
			Regs[IDERegister.ir1] = (byte)ATAFeatures.atafDeviceConfigurationSet;

			if (Location == ATADeviceLocation.dlMaster)
				Regs[IDERegister.ir6] = 0xa0;
			else
				Regs[IDERegister.ir6] = 0xb0;
			Regs[IDERegister.ir7] = (byte)ATACommands.atacDeviceConfigurationOverlay;

			ATAResult Result = Channel.ProcessATACommand(Regs, sSeg, 
				DataDirection.ddOut, DEFAULT_TIMEOUT, 
				ATAConvertation.sATADataSectorSize, ref Tmp);
			if (Result != ATAResult.ataOk)
			{
				// Example: ir3=0x01, ir4=0x02, ir5=0x03 gives 0x010203, which is 66051.
				int v = (Channel.ReadB(IDERegister.ir3) << 16) +
				(Channel.ReadB(IDERegister.ir4) << 8) + Channel.ReadB(IDERegister.ir5);
				return v;
			}
			else
			{
				return -1;
			}
		}

		/// <summary>
		/// A non-data overlay command: direction none and length 0. Registers ir2–ir5 are cleared
		/// explicitly, and only the feature, device and command bytes carry values.
		/// </summary>
		public static ATAResult DeviceConfigurationRestore(ATAChannel Channel, ATADeviceLocation Location)
		{
			uint Tmp = 0;
			Segment sSeg = new Segment(ATAConvertation.sATADataSectorSize);
			sSeg.FillZero();
			ATARegisters R = new ATARegisters();
			R[IDERegister.ir1] = (byte)ATAFeatures.atafDeviceConfigurationRestore;
			R[IDERegister.ir2] = 0;
			R[IDERegister.ir3] = 0;
			R[IDERegister.ir4] = 0;
			R[IDERegister.ir5] = 0;
			if (Location == ATADeviceLocation.dlMaster)
				R[IDERegister.ir6] = 0xa0;
			else
				R[IDERegister.ir6] = 0xb0;
			R[IDERegister.ir7] = (byte)ATACommands.atacDeviceConfigurationOverlay;
			return Channel.ProcessATACommand(R, sSeg, DataDirection.ddNone, DEFAULT_TIMEOUT, 0, ref Tmp);
		}

		/// <summary>Host Protected Area MAX Address retrival routine. This routine get a maximum address for READ or WRITE.</summary>
		/// <param Name="Disk">Device</param>
		/// <param Name="MaxAddress">Returned native max address</param>
		/// <returns>ATA result</returns>
		public static ATAResult ReadNativeMaxAddress(ATADisk Disk, out ulong MaxAddress)
		{
			// Set before the command so that callers see 0 whenever the result is not ataOk.
			MaxAddress = 0;
			uint Tmp = 0;
			Segment sSeg = new Segment(512);
			sSeg.FillZero();
			ATARegisters R = new ATARegisters();
			// 0xe0 and 0xf0 are the 0xa0/0xb0 values with bit 6 also set; bit 4 still picks the
			// device.
			if (Disk.Location == ATADeviceLocation.dlMaster)
				R[IDERegister.ir6] = 0xe0;
			else
				R[IDERegister.ir6] = 0xf0;
			R[IDERegister.ir7] = (byte)ATACommands.atacReadNativeMaxAddress; 
			ATAResult Result = Disk.Channel.ProcessATACommand(R, sSeg, DataDirection.ddNone, DEFAULT_TIMEOUT, 0, ref Tmp);
			if (Result == ATAResult.ataOk)
			{
				byte lba0 = Disk.Channel.ReadB(IDERegister.ir3);
				byte lba1 = Disk.Channel.ReadB(IDERegister.ir4);
				byte lba2 = Disk.Channel.ReadB(IDERegister.ir5);
				byte lba3 = Disk.Channel.ReadB(IDERegister.ir6);
				// ir6 also carries the device and fixed bits, so LBA28FromBytes keeps only its low
				// nibble.
				MaxAddress = LBA28FromBytes(lba0, lba1, lba2, lba3);
			}
			return Result;
		}

		public static ATAResult SetMaxAddress(ATADisk disk, ulong maxAddress, bool isVolatile, bool forceUseLBA28 = false)
		{
			// The LBA28 path is taken when the caller forces it or the device reports no LBA48
			// support; otherwise the LBA48 path is used.
			if (forceUseLBA28 || !disk.DeviceInfo.LBA48Supported)
				return SetMaxAddressLBA28(disk, maxAddress, isVolatile, forceUseLBA28);
			return SetMaxAddressLBA48(disk, maxAddress, isVolatile);
		}

		public static ATAResult SetMaxAddressLBA28(ATADisk disk, ulong maxAddress, bool isVolatile, bool forceUseLBA28 = false)
		{
			ulong nativeMaxAddress;
			// The native max read is issued before the set command. Neither its result nor the
			// returned address is used here.
			ReadNativeMaxAddress(disk, out nativeMaxAddress);
			uint Tmp = 0;
			Segment sSeg = new Segment(512);
			sSeg.FillZero();
			ATARegisters R = new ATARegisters();
			// The (uint) cast plus the 0x0f mask in PutLBA28TORegs keep only the low 28 bits of
			// maxAddress.
			PutLBA28TORegs((uint)maxAddress, (byte)disk.Location, ref R);
			// ir2 carries the volatility choice: 0 when isVolatile is true, 1 when it is false.
			if (isVolatile == true)
				R[IDERegister.ir2] = 0;
			else
				R[IDERegister.ir2] = 1;
			R[IDERegister.ir7] = (byte)ATACommands.atacSetMaxAddress; 
			return disk.Channel.ProcessATACommand(R, sSeg, DataDirection.ddNone, DEFAULT_TIMEOUT, 0, ref Tmp);	
		}

		public static ATAResult SetMaxAddressLBA48(ATADisk disk, ulong maxAddress, bool IsVolatile)
		{
			ulong nativeMaxAddress;
			// As in the LBA28 path, the native max read comes first and its value is not used.
			ReadNativeMaxAddressExt(disk, out nativeMaxAddress);
			uint Tmp = 0;
			Segment sSeg = new Segment(512);
			sSeg.FillZero();
			ATARegisters R = new ATARegisters();
			// Only the high-order address bytes (bits 24–47) are placed first. The command byte is
			// not set yet.
			putLBA48TORegs0(maxAddress, (byte)disk.Location, ref R);
			lock (lockObject)
			{
				// The first call has no command byte assigned by this method and its result is
				// overwritten below. It only pushes the high-order bytes ahead of the real
				// command.
				ATAResult Result = disk.Channel.ProcessATACommand(R, sSeg, DataDirection.ddNone, DEFAULT_TIMEOUT, 0, ref Tmp);
				// The same register object is reused: the low-order bytes replace ir3–ir5, and the
				// volatility flag and command byte are added for the second call.
				putLBA48TORegs1(maxAddress, (byte)disk.Location, ref R);
				if (IsVolatile == true)
					R[IDERegister.ir2] = 0;
				else
					R[IDERegister.ir2] = 1;
				R[IDERegister.ir7] = 0x37;
				Result = disk.Channel.ProcessATACommand(R, sSeg, DataDirection.ddNone, DEFAULT_TIMEOUT, 0, ref Tmp);
				return Result;
			}
		}

		/// <summary>
		/// High-order half of a 48-bit address. Example: 0x123456789ABC gives ir3=0x56, ir4=0x34,
		/// ir5=0x12. ir6 holds only the device bit and 0xe0.
		/// </summary>
		private static void putLBA48TORegs0(ulong Address, byte Location, ref ATARegisters Regs)
		{
			Regs[IDERegister.ir3] = (byte)(((Address >> 24) & 0xff));
			Regs[IDERegister.ir4] = (byte)(((Address >> 32) & 0xff));
			Regs[IDERegister.ir5] = (byte)(((Address >> 40) & 0xff));
			Regs[IDERegister.ir6] = (byte)((Location << 4) | 0xe0);
		}

		/// <summary>
		/// Low-order half. Example: 0x123456789ABC gives ir3=0xBC, ir4=0x9A, ir5=0x78.
		/// </summary>
		private static void putLBA48TORegs1(ulong Address, byte Location, ref ATARegisters Regs)
		{
			Regs[IDERegister.ir3] = (byte)(((Address) & 0xff));
			Regs[IDERegister.ir4] = (byte)(((Address >> 8) & 0xff));
			Regs[IDERegister.ir5] = (byte)(((Address >> 16) & 0xff));
			Regs[IDERegister.ir6] = (byte)((Location << 4) | 0xe0);
		}
		
		/// <summary>
		/// LBA48 counterpart of ReadNativeMaxAddress. Six address bytes come back through the same
		/// three registers, read twice with bit 7 of the alternate register toggled in between.
		/// </summary>
		public static ATAResult ReadNativeMaxAddressExt(ATADisk Disk, out ulong MaxAddress)
		{
			MaxAddress = 0;
			uint Tmp = 0;
			Segment sSeg = new Segment(512);
			sSeg.FillZero();
			ATARegisters R = new ATARegisters();
			if (Disk.Location == ATADeviceLocation.dlMaster)
				R[IDERegister.ir6] = 0xe0;
			else
				R[IDERegister.ir6] = 0xf0;
			R[IDERegister.ir7] = 0x27;
			ATAResult Result = Disk.Channel.ProcessATACommand(R, sSeg, DataDirection.ddNone, DEFAULT_TIMEOUT, 0, ref Tmp);
			if (Result == ATAResult.ataOk)
			{
				// Bit 7 of irAlt is cleared to read the low-order bytes, then set to read the
				// high-order bytes from the same registers. It is left set on return.
				byte alt = Disk.Channel.ReadB( IDERegister.irAlt);
				Disk.Channel.WriteB( IDERegister.irAlt, (byte)(alt & (~0x80)));
				byte lba0 = Disk.Channel.ReadB(IDERegister.ir3);
				byte lba1 = Disk.Channel.ReadB(IDERegister.ir4);
				byte lba2 = Disk.Channel.ReadB(IDERegister.ir5);
				Disk.Channel.WriteB( IDERegister.irAlt , (byte)(alt | ( 0x80)));
				byte lba3 = Disk.Channel.ReadB(IDERegister.ir3);
				byte lba4 = Disk.Channel.ReadB(IDERegister.ir4);
				byte lba5 = Disk.Channel.ReadB(IDERegister.ir5);
				MaxAddress = LBA48FromBytes(lba0, lba1, lba2, lba3, lba4, lba5);
			}
			return Result;
		}

		/// <summary>
		/// Little-endian assembly of six bytes. Each byte is cast to ulong before shifting so the
		/// 32- and 40-bit shifts stay in 64-bit range. Example: bytes BC 9A 78 56 34 12 give
		/// 0x123456789ABC.
		/// </summary>
		static ulong LBA48FromBytes(byte lba0, byte lba1, byte lba2, byte lba3, byte lba4, byte lba5)
		{
			ulong result = lba0;
			result += (ulong)lba1 << 8;
			result += (ulong)lba2 << 16;
			result += (ulong)lba3 << 24;
			result += (ulong)lba4 << 32;
			result += (ulong)lba5 << 40;
			return result;
		}

		static ulong LBA28FromBytes(byte lba0, byte lba1, byte lba2, byte lba3)
		{
			// Example: FF FF FF EF gives 0x0FFFFFFF (the E nibble is masked off), which equals
			// MAX_LBA28_SECTOR. The largest result fits in int, so the int arithmetic cannot
			// overflow.
			return (ulong)(lba0 + (lba1 << 8) + (lba2 << 16) + ((lba3 & 0x0F) << 24));
		}

		/// <summary>Security Unlock routine. This routine unlocks a device or master password. If lock mode = high, I wants a user-password, else if lock mode = maximum - I wants a master password</summary>
		/// <param Name="Channel">IDE Channel number</param>
		/// <param Name="Location">Device location</param>
		/// <param Name="Password">Password (not more 32 characters)</param>
		/// <param Name="IsMasterPassword">True if password is master, False if password is user</param>
		/// <returns>ATA result</returns>
		public static ATAResult SecurityUnlock(ATAChannel Channel, ATADeviceLocation Location, string Password, bool IsMasterPassword)
		{
			// The data block is one sector: word 0 is 1 for a master password and 0 for a user
			// password, and password bytes start at offset 2. The remaining bytes stay zero, so an
			// empty password sends only the flag word.
			uint Tmp = 0;
			// Passwords longer than 32 characters throw before the device is touched.
			if (Password.Length > 32)
				throw new Exception("Invalid password length for security unlock");

			// Waits for ready with a 0 argument. Any non-ok result is returned before the command
			// is built.
			ATAResult Result = Channel.WaitRDY(Location, 0);
			if (Result != ATAResult.ataOk)
				return Result;
			ATARegisters R = new ATARegisters();
			R[IDERegister.ir7] = (byte)ATACommands.atacSecurityUnlock;
			if (Location == ATADeviceLocation.dlMaster)
				R[IDERegister.ir6] = 0xa0;
			else
				R[IDERegister.ir6] = 0xb0;

			Segment sSeg = new Segment(ATAConvertation.sATADataSectorSize);
			sSeg.FillZero();

			if (IsMasterPassword == true)
			{
				System.Runtime.InteropServices.Marshal.WriteInt16(sSeg.Data, 0, 1);
			}
			for (int i = 0; i < Password.Length; i++)
			{
				// Convert.ToByte(char) throws OverflowException for characters above 255. The
				// other security methods use a (byte) cast instead, which keeps the low 8 bits.
				System.Runtime.InteropServices.Marshal.WriteByte(sSeg.Data, 2 + i, Convert.ToByte(Password[i]));
			}
			lock (lockObject)
			{
				Result = Channel.ProcessATACommand(
				  R, sSeg, DataDirection.ddOut, DEFAULT_TIMEOUT, sSeg.Size, ref Tmp);
				// An ataOk transfer is re-checked against the device status; an error bit there
				// turns the result into ataERR.
				if (Result == ATAResult.ataOk)
				{
					ATAStatus s = Channel.ReadStatus(Location);
					if (s.error == true)
						Result = ATAResult.ataERR;
				}
				return Result;
			}
		}

		/// <summary>Security Disable Password routine. This routine disables a device or master password</summary>
		/// <param Name="Channel">IDE Channel number</param>
		/// <param Name="Location">Device location</param>
		/// <param Name="Password">Password (not more 32 characters)</param>
		/// <param Name="IsMasterPassword">True if password is master, False if password is user</param>
		/// <returns>ATA result</returns>
		public static ATAResult SecurityDisPwd(
		  ATAChannel Channel, ATADeviceLocation Location, string Password, bool IsMasterPassword)
		{
			// Uses the same password block layout, ready wait and status re-check as
			// SecurityUnlock, with the disable-password command.
			uint Tmp = 0;
			if (Password.Length > 32)
				throw new Exception("Invalid password length for security DisPwd");

			ATAResult Result = Channel.WaitRDY(Location, 0);
			if (Result != ATAResult.ataOk)
				return Result;
			ATARegisters R = new ATARegisters();
			R[IDERegister.ir7] = (byte)ATACommands.atacSecurityDisablePassword;
			if (Location == ATADeviceLocation.dlMaster)
				R[IDERegister.ir6] = 0xa0;
			else
				R[IDERegister.ir6] = 0xb0;

			Segment sSeg = new Segment(ATAConvertation.sATADataSectorSize);
			sSeg.FillZero();

			if (IsMasterPassword == true)
			{
				System.Runtime.InteropServices.Marshal.WriteInt16(sSeg.Data, 0, 1);
			}
			for (int i = 0; i < Password.Length; i++)
			{
				// The (byte) cast keeps only the low 8 bits, so a character such as U+0141 is sent
				// as 0x41.
				System.Runtime.InteropServices.Marshal.WriteByte(sSeg.Data, 2 + i, (byte)Password[i]);
			}
			lock (lockObject)
			{
				Result = Channel.ProcessATACommand(
				  R, sSeg, DataDirection.ddOut, DEFAULT_TIMEOUT, sSeg.Size, ref Tmp);
				if (Result == ATAResult.ataOk)
				{
					ATAStatus s = Channel.ReadStatus(Location);
					if (s.error == true)
						Result = ATAResult.ataERR;
				}
				return Result;
			}
		}

		/// <summary>Security Erase Prepare routine. This routine prepares a device for erasing</summary>
		/// <param Name="Channel">IDE Channel number</param>
		/// <param Name="Location">Device location</param>
		/// <returns>ATA result</returns>
		public static ATAResult SecurityErasePrepare(ATAChannel Channel, ATADeviceLocation Location)
		{
			// A non-data command sent after the ready wait. An ataOk result is still downgraded to
			// ataERR if the status error bit is set afterwards.
			uint Tmp = 0;

			ATAResult Result = Channel.WaitRDY(Location, 0);
			if (Result != ATAResult.ataOk)
				return Result;
			Segment sSeg = new Segment(ATAConvertation.sATADataSectorSize);
			sSeg.FillZero();
			ATARegisters R = new ATARegisters();
			R[IDERegister.ir7] = (byte)ATACommands.atacSecurityErasePrepare;
			if (Location == ATADeviceLocation.dlMaster)
				R[IDERegister.ir6] = 0xa0;
			else
				R[IDERegister.ir6] = 0xb0;
			lock (lockObject)
			{
				Result = Channel.ProcessATACommand(R, sSeg, DataDirection.ddNone, DEFAULT_TIMEOUT, 0, ref Tmp);
				if (Result == ATAResult.ataOk)
				{
					ATAStatus s = Channel.ReadStatus(Location);
					if (s.error == true)
						Result = ATAResult.ataERR;
				}
				return Result;
			}
		}

		/// <summary>Security Erase Unit routine. This routine erase a device. SecurityErasePrepare- command required for erasing sequence. If we do not send a SecurityErasePrepare device no exec SecurityEraseUnit. This operation may take a much time</summary>
		/// <param Name="Channel">IDE Channel number</param>
		/// <param Name="Location">Device location</param>
		/// <param Name="Password">Password (not more 32 characters)</param>
		/// <param Name="IsMasterPassword">True if password is master, False if password is user</param>
		/// <returns>ATA result</returns>
		public static ATAResult SecurityEraseUnit(
		  ATAChannel Channel, ATADeviceLocation Location, string Password, bool IsMasterPassword)
		{
			// Builds the same password block as SecurityUnlock. Unlike the other security
			// commands, it runs without lockObject and without the status re-check.
			if (Password.Length > 32)
				throw new Exception("Invalid password length for erase unit");
			uint Tmp = 0;
			ATAResult Result = Channel.WaitRDY(Location, 0);
			if (Result != ATAResult.ataOk)
				return Result;
			ATARegisters R = new ATARegisters();
			R[IDERegister.ir7] = (byte)ATACommands.atacSecurityEraseUnit;
			if (Location == ATADeviceLocation.dlMaster)
				R[IDERegister.ir6] = 0xa0;
			else
				R[IDERegister.ir6] = 0xb0;

			Segment sSeg = new Segment(ATAConvertation.sATADataSectorSize);
			sSeg.FillZero();
			if (IsMasterPassword == true)
			{
				System.Runtime.InteropServices.Marshal.WriteInt16(sSeg.Data, 0, 1);
			}
			for (int i = 0; i < Password.Length; i++)
			{
				System.Runtime.InteropServices.Marshal.WriteByte(sSeg.Data, 2 + i, (byte)Password[i]);
			}

			Result = Channel.ProcessATACommand(
			  R, sSeg, DataDirection.ddOut, 3 * 24 * 60 * 60 * 1000, sSeg.Size, ref Tmp);
			return Result;
		}
		/// <summary>
		/// Read only by SecurityLock, where Maximum changes the block only for user passwords.
		/// </summary>
		public enum SecurityLevel : int
		{
			High = 0,
			Maximum = 1
		}

		/// <summary>Security Lock (Enable) routine. This routine locks a device or master password. </summary>
		/// <param Name="Channel">IDE Channel number</param>
		/// <param Name="Location">Device location</param>
		/// <param Name="Password">Password (not more 32 characters)</param>
		/// <param Name="IsMasterPassword">True if password is master, False if password is user</param>
		/// <returns>ATA result</returns>
		public static ATAResult SecurityLock(
		  ATAChannel Channel, ATADeviceLocation Location, string Password, bool IsMasterPassword, SecurityLevel level)
		{
			uint Tmp = 0;
			short LockMode;
			if (Password.Length > 32)
				throw new Exception("Invalid password length for security lock");

			ATAResult Result = Channel.WaitRDY(Location, 0);
			if (Result != ATAResult.ataOk)
				return Result;

			ATARegisters R = new ATARegisters();
			R[IDERegister.ir7] = (byte)ATACommands.atacSecurityLock;
			if (Location == ATADeviceLocation.dlMaster)
				R[IDERegister.ir6] = 0xa0;
			else
				R[IDERegister.ir6] = 0xb0;

			Segment sSeg = new Segment(ATAConvertation.sATADataSectorSize);
			sSeg.FillZero();

			// Word 0 cases: master password gives 0x0001 regardless of level; user password with
			// Maximum gives 0x0100; user password with High gives 0x0000.
			LockMode = 0x00;
			if (IsMasterPassword == true)
			{
				LockMode = 0x01;
			}
			else if (level == SecurityLevel.Maximum)
			{
				LockMode |= 0x100;
			}
			// Marshal.WriteInt16 writes in host byte order. On a little-endian host 0x0100 puts
			// 0x01 in byte 1 and 0x01 puts it in byte 0.
			System.Runtime.InteropServices.Marshal.WriteInt16(sSeg.Data, 0, LockMode);

			for (int i = 0; i < Password.Length; i++)
			{
				System.Runtime.InteropServices.Marshal.WriteByte(sSeg.Data, 2 + i, (byte)Password[i]);
			}
			lock (lockObject)
			{
				Result = Channel.ProcessATACommand(
				  R, sSeg, DataDirection.ddOut, DEFAULT_TIMEOUT, sSeg.Size, ref Tmp);
				if (Result == ATAResult.ataOk)
				{
					ATAStatus s = Channel.ReadStatus(Location);
					if (s.error == true)
						Result = ATAResult.ataERR;
				}
				return Result;
			}
		}

		/// <summary>Return SMART status (return number of status, not string or abstract code)</summary>
		/// <param Name="Disk">Device</param>
		/// <param Name="status">Returned SMART status: 0 = Okay, 1 = BAD (need to backup server data), 2 = UNKNOWN</param>
		/// <returns>ATA result</returns>
		public static ATAResult SmartReturnStatus(ATADisk Disk, out int status)
		{
			// Stays -1 when the command does not return ataOk.
			status = -1;
			uint Tmp = 0;
			Segment sSeg = new Segment(512);
			sSeg.FillZero();
			ATARegisters R = new ATARegisters();
			// ir4 and ir5 are loaded with 0x4f and 0xc2 before the command; the result is judged
			// by what the device leaves in that pair afterwards.
			R[IDERegister.ir1] = 0xda;
			R[IDERegister.ir4] = 0x4f;
			R[IDERegister.ir5] = 0xc2;
			if (Disk.Location == ATADeviceLocation.dlMaster)
				R[IDERegister.ir6] = 0xe0;
			else
				R[IDERegister.ir6] = 0xf0;
			R[IDERegister.ir7] = (byte)ATACommands.atacSmart;
			ATAResult Result = Disk.Channel.ProcessATACommand(R, sSeg, DataDirection.ddNone, DEFAULT_TIMEOUT, 0, ref Tmp);
			if (Result == ATAResult.ataOk)
			{
				uint tmp = Disk.Channel.ReadB(IDERegister.ir5);
				// ir5 forms the high byte and ir4 the low byte. Unchanged registers give 0xc24f
				// and status 0, the swapped-nibble value 0x2cf4 gives status 1, and anything else
				// gives status 2.
				tmp = (tmp << 8) + Disk.Channel.ReadB(IDERegister.ir4);
				switch (tmp)
				{
					case 0xc24f:
						status = 0;
						break;
					case 0x2cf4:
						status = 1;
						break;
					default:
						status = 2;
						break;
				}
			}
			return Result;
		}

		/// <summary>Function for sending "Read verify" command to HDD</summary>
		/// <param Name="Channel">Device channel</param>
		/// <param Name="Location">Device location</param>
		/// <param Name="LBA">Lba device cluster</param>
		/// <param Name="SectorCount">Sector counter</param>
		/// <returns>ATA result</returns>
		public static ATAResult ReadVerifyLBA48(
		  ATAChannel Channel, ATADeviceLocation Location, ulong LBA, ushort SectorCount, uint Timeout)
		{
			// Two calls under the lock: high-order count and address bytes first, then low-order
			// bytes with the command. Both calls use the shared tmpSeg and move no data.
			lock (lockObject)
			{
				ATARegisters R;
				uint Tmp;
				R = new ATARegisters();
				Tmp = 0;
				// Example: SectorCount 300 (0x12C) sends 0x01 here and 0x2C in the second call.
				R[IDERegister.ir2] = (byte)((SectorCount >> 8) & 0xff);
				R[IDERegister.ir3] = (byte)((LBA >> 24) & 0xff);
				R[IDERegister.ir4] = (byte)((LBA >> 32) & 0xff);
				R[IDERegister.ir5] = (byte)((LBA >> 40) & 0xff);
				R[IDERegister.ir6] = (byte)(((byte)Location << 4) | 0xe0);
				// The result of this first call is ignored; only the second call's result is
				// returned.
				Channel.ProcessATACommand(R, tmpSeg, DataDirection.ddNone, Timeout, 0, ref Tmp);
				R[IDERegister.ir2] = (byte)((SectorCount & 0xff));
				R[IDERegister.ir3] = (byte)((LBA));
				R[IDERegister.ir4] = (byte)((LBA >> 8) & 0xff);
				R[IDERegister.ir5] = (byte)((LBA >> 16) & 0xff);
				R[IDERegister.ir6] = (byte)(((byte)Location << 4) | 0xe0);
				R[IDERegister.ir7] = (byte)ATACommands.atacReadVerifyLBA48;
				return Channel.ProcessATACommand(R, tmpSeg, DataDirection.ddNone, Timeout, 0, ref Tmp);
			}
		}

		/// <summary>
		/// One 512-byte segment shared by both verify methods. They pass it with direction none and
		/// hold lockObject while using it.
		/// </summary>
		static Segment tmpSeg = new Segment(512);

		/// <summary>Function for sending "Read verify" command to HDD. Internal uses ReadVerify48</summary>
		/// <param Name="disk">Device</param>
		/// <param Name="LBA">Lba device cluster</param>
		/// <param Name="SectorsCount">Sector counter</param>
		/// <returns>ATA result</returns>
		public static ATAResult ReadVerify(ATADisk disk, ulong LBA, ushort SectorsCount, uint TimeOut)
		{
			// On an Ethernet channel, status-busy emulation is on for the whole verify. The
			// finally block clears it even if a call throws.
			var ethernetChannel = disk.Channel as Ethernet.DSEthernetChannel;
			try
			{
				if (ethernetChannel != null)
					ethernetChannel.EmulateStatusBusy();
				if (disk.IsLBA48Supported == true)
					return ReadVerifyLBA48(disk.Channel, disk.Location, LBA, SectorsCount, TimeOut);
				else
				{
					// LBA28 verify is split into chunks of at most 256 sectors. Example: 600
					// sectors make (600+255)/256 = 3 commands: 256 at LBA, 256 at LBA+256 and 88
					// at LBA+512. The first failing chunk's result is returned.
					if (SectorsCount <= 256)
						return ReadVerifyLBA28(disk.Channel, disk.Location, LBA, SectorsCount, TimeOut);
					else
					{
						ATAResult Result;
						for (int i = 0; i < (SectorsCount + 255) / 256; i++)
						{
							if ((SectorsCount - i * 256) > 256)
								Result = ReadVerifyLBA28(disk.Channel, disk.Location, LBA + (ulong)(i * 256), 256, TimeOut);
							else
								Result = ReadVerifyLBA28(disk.Channel, disk.Location, LBA + (ulong)(i * 256), (ushort)(SectorsCount - i * 256), TimeOut);
							if (Result != ATAResult.ataOk)
								return Result;
						}
						return ATAResult.ataOk;
					}
				}
			}
			finally
			{
				if (ethernetChannel != null)
					ethernetChannel.ClearStatusEmulation();
			}
		}

		/// <summary>Function for sending "Read verify" command to HDD</summary>
		/// <param Name="Channel">Device channel</param>
		/// <param Name="Location">Device location</param>
		/// <param Name="LBA">Lba device cluster</param>
		/// <param Name="SectorCount">Sector counter</param>
		/// <returns>ATA result</returns>
		public static ATAResult ReadVerifyLBA28(
		  ATAChannel Channel, ATADeviceLocation Location, ulong LBA, ushort SectorCount, uint Timeout)
		{
			// A count of 256 becomes 0 in the 8-bit ir2 through the & 0xff mask; larger ushort
			// counts lose their high byte, which is why ReadVerify splits them first.
			lock (lockObject)
			{
				ATARegisters R = new ATARegisters();
				uint Tmp = 0;
				R[IDERegister.ir2] = (byte)((SectorCount & 0xff));
				R[IDERegister.ir3] = (byte)((LBA & 0xff));
				R[IDERegister.ir4] = (byte)((LBA >> 8) & 0xff);
				R[IDERegister.ir5] = (byte)((LBA >> 16) & 0xff);
				// Same ir6 composition as PutLBA28TORegs, but taken from the ulong LBA: only bits
				// 24–27 survive the mask.
				R[IDERegister.ir6] = (byte)(((LBA >> (3 * 8)) & 0x0f) | (ulong)((byte)Location << 4) | 0xe0);
				R[IDERegister.ir7] = (byte)ATACommands.atacReadVerifyLBA28;
				return Channel.ProcessATACommand(R, tmpSeg, DataDirection.ddNone, Timeout, 0, ref Tmp);
			}
		}

		/// <summary>
		/// For sectors within 28-bit range, the long-write approach is tried first and SCT is used
		/// only if it fails. Beyond that range, SCT is the only path.
		/// </summary>
		public static ATAResult MakeBad(ATADisk device, ulong LBA, uint Timeout)
		{
			if (LBA <= MAX_LBA28_SECTOR)
			{
				ATAResult result = MakeBadAverage(device, LBA, Timeout);
				// Если Average не удался, то пробуем BB mapping
				if(result == ATAResult.ataOk)
					return result;
			}
			return MakeBadSCT(device, LBA, Timeout);
		}

		/// <summary>Try perform Average (Write Long) device command. This command update sector with crc error. Command for LBA28 addresses!</summary>
		/// <param Name="disk">Device</param>
		/// <param Name="LBA">Lba device sector</param>
		/// <returns>ATA result</returns>
		private static ATAResult MakeBadAverage(ATADisk disk, ulong LBA, uint timeout)
		{
			// Issues the command with sector count 1 and no data phase, then pushes the sector
			// words through the data register itself. Up to three random sectors are written, and
			// the final status error bit decides the result.
			ATARegisters Regs = new ATARegisters();
			uint tmp = 0;
			Random rnd = Helper.GetRandom();
			Regs[IDERegister.ir2] = 1;
			Regs[IDERegister.ir3] = (byte)((LBA));
			Regs[IDERegister.ir4] = (byte)((LBA >> 8) & 0xff);
			Regs[IDERegister.ir5] = (byte)((LBA >> 16) & 0xff);
			Regs[IDERegister.ir6] = (byte)((((byte)(disk.Location) << 4) | 0xe0 | ((byte)((LBA >> (3 * 8)) & 0x0f))));
			Regs[IDERegister.ir7] = 0x33;
			// Only an exact ataERR stops here. Other non-ok results still continue into the manual
			// data writes.
			ATAResult result = disk.Channel.ProcessATACommand(Regs, null, DataDirection.ddNone, timeout, 0, ref tmp);
			if (result == ATAResult.ataERR)
				return result;
			// Создаём случайный сектор и пишем его на жёсткий диск (по 16 битных блоков пишем)
			for (int i = 0; i < ATAConvertation.sATADataSectorSize / 2; i++)
			{
				// rnd.Next() is non-negative, so % 0x10000 yields a full 16-bit value from 0 to
				// 65535.
				disk.Channel.WriteW(IDERegister.ir0, (ushort)(rnd.Next() % 0x10000));
			}
			// The ready-wait result is not checked; the status read further down decides the
			// outcome.
			disk.WaitRDY(1000);

			// Делаем ещё одну попытку на том-же секторе - пишем данные
			for (int i = 0; i < ATAConvertation.sATADataSectorSize / 2; i++)
			{
				disk.Channel.WriteW(IDERegister.ir0, (ushort)(rnd.Next() % 0x10000));
			}
			disk.WaitRDY(1000);
			ATAStatus status = disk.ReadStatusImmediate();
			// Диск всё ещё ждёт данные - повторяем запись ещё раз
			if (status.dreq)
			{
				for (int i = 0; i < ATAConvertation.sATADataSectorSize / 2; i++)
				{
					disk.Channel.WriteW(IDERegister.ir0, (ushort)(rnd.Next() % 0x10000));
				}
				disk.WaitRDY(1000);
				status = disk.ReadStatusImmediate();
			}
			if (status.error == true)
				return ATAResult.ataERR;
			else
				return ATAResult.ataOk;
		}

		/// <summary>Make bad sector use SCT - Long sector access provides an ability to replace damaged physical sector or to make new bad sector</summary>
		private static ATAResult MakeBadSCT(ATADisk disk, ulong LBA, uint timeout)
		{
			// Returns ataERR without touching the device when SCT long-sector access is not
			// reported. An unreadable SCT status also aborts before any key is sent.
			if (!disk.DeviceInfo.SCT_LongSectorSupported)
				return ATAResult.ataERR;
			SCTStatusSector? status = SCTReadStatus_SMART(disk, timeout);
			if (!status.HasValue)
				return ATAResult.ataERR;
			SCTLongSectorAccessKeySector key = new SCTLongSectorAccessKeySector();
			key.ActionCode = 1;
			// FunctionCode 2 here, where ReadLongSCT uses 1. Both put the key in a zeroed sector
			// sent to log 0xe0.
			key.FunctionCode = 2;
			key.LBA = LBA;
			Segment sector = new Segment(ATAConvertation.sATADataSectorSize);
			sector.FillZero();
			System.Runtime.InteropServices.Marshal.StructureToPtr(key, sector.Data, false);
			ATAResult result = SCTIssueCommand_SMART(disk, sector, timeout);
			if (result != ATAResult.ataOk)
				return result;

			uint regs234 = disk.Channel.ReadB(IDERegister.ir2);
			uint regs345 = disk.Channel.ReadB(IDERegister.ir3);
			uint regs456 = disk.Channel.ReadB(IDERegister.ir4);
			uint regs567 = disk.Channel.ReadB(IDERegister.ir5);

			// Two sectors of random bytes are written to log 0xe1 once the key command succeeds;
			// that write's result is returned.
			Segment buffer = new Segment(disk.SectorSize * 2);
			buffer.FillRandomly();
			result = SCTWriteData_SMART(disk, 2, buffer, timeout);
			return result;
		}

		#endregion

		#region ReadSectors

		/// <summary>Make read sector(s)</summary>
		/// <param name="disk">Physical ATA disk</param>
		/// <param name="start_sector">Device LBA address(es)</param>
		/// <param name="sectors_count">Sectors counter</param>
		/// <param name="buffer">Read buffer</param>
		/// <param name="timeout">Timeout for command</param>
		/// <param name="mode">IO mode (use PIO / DMA)</param>
		/// <returns>Execute command result</returns>
		internal static ATAResult ReadSectors(ATADisk disk, ulong start_sector, uint sectors_count, Segment buffer, uint timeout, IOMode mode)
		{
			// PIO requests stay in this class; any other mode goes to ATACommandsDMA.
			if(mode == IOMode.PIO)
				return ReadSectorsPIO(disk, start_sector, sectors_count, buffer, timeout);
			else
				return ATACommandsDMA.ReadSectors(disk, start_sector, sectors_count, buffer, timeout);
		}

		/// <summary>Make read sector using PIO-mode read commands 0x24 or 0x20</summary>
		private static ATAResult ReadSectorsPIO(ATADisk disk, ulong start_sector, uint sectors_count, Segment buffer, uint timeout)
		{
			// LBA48-capable disks get a single LBA48 command; others go through InLBA28Parts.
			if (disk.IsLBA48Supported == true)
				return ReadSectorsLBA48(disk, start_sector, sectors_count, buffer, timeout);

			return InLBA28Parts(disk, start_sector, sectors_count, buffer,
				(lba, count, part) => ReadSectorsLBA28(disk, lba, count, part, timeout));
		}

		/// <summary>Runs an LBA28 transfer as commands of at most 256 sectors, each on its part of the buffer</summary>
		private static ATAResult InLBA28Parts(ATADisk disk, ulong start_sector, uint sectors_count, Segment buffer,
		  Func<ulong, uint, Segment, ATAResult> transfer)
		{
			// Example for 600 sectors: two full chunks at start and start+256, at byte offsets 0
			// and 256*SectorSize. Then the 88-sector remainder goes at start+512, offset
			// 512*SectorSize. A count of 512 gives two chunks and no remainder.
			if (sectors_count <= 256)
				return transfer(start_sector, sectors_count, buffer);

			// When this point is reached the count exceeds 256, so the loop runs at least once and
			// this initial value is always replaced.
			ATAResult result = ATAResult.ataERR;
			for (uint loopCounter = 0; loopCounter < sectors_count / 256; loopCounter++)
			{
				result = transfer(start_sector + loopCounter * 256, 256,
									new Segment(buffer, loopCounter * 256 * disk.SectorSize));
				if (result != ATAResult.ataOk)
					break;
			}
			if (result == ATAResult.ataOk && sectors_count % 256 != 0)
			{
				result = transfer(start_sector + (sectors_count / 256) * 256,
				  sectors_count % 256, new Segment(buffer, ((sectors_count / 256) * 256) * disk.SectorSize));
			}
			return result;
		}

		/// <summary>Make read sector(s)</summary>
		internal static ATAResult ReadSectorsLBA28(ATADisk disk, ulong start_sector,
		  uint sectors_count, Segment buffer, uint timeout)
		{
			ATARegisters Regs = new ATARegisters();
			uint Tmp = 0;
			if (sectors_count > 256)
				return ATAResult.ataERR;

			// The count is clipped to the whole sectors the buffer holds. Example: a 1000-byte
			// buffer with 512-byte sectors reads 1 sector.
			if (sectors_count * disk.SectorSize > buffer.Size)
				sectors_count = buffer.Size / disk.SectorSize;
			PutLBA28TORegs((uint)start_sector, (byte)disk.Location, ref Regs);
			// 256 is encoded as 0 because ir2 holds only 8 bits.
			if (sectors_count < 256)
				Regs[IDERegister.ir2] = (byte)sectors_count;
			else
				Regs[IDERegister.ir2] = 0;
			Regs[IDERegister.ir7] = (byte)ATACommands.atacReadLBA28;
			ATAResult result = disk.Channel.ProcessATACommand(Regs, buffer, DataDirection.ddIn, timeout,
			  sectors_count * disk.SectorSize, ref Tmp);
			// A short transfer counts as failure even when the channel reported ataOk.
			if (Tmp != sectors_count * disk.SectorSize)
				result = ATAResult.ataERR;
			return result;
		}

		/// <summary>
		/// Reads one long sector with irAlt set to 0x02 (nIEN set, as commented below). The finally
		/// block writes 0x00 back on every exit, including early returns.
		/// </summary>
		internal static ATAResult ReadLongLBA28(ATADisk disk, ulong sector, Segment buffer, uint timeout)
		{
			ATARegisters Regs = new ATARegisters();
			uint Tmp = 0;

			PutLBA28TORegs((uint)sector, (byte)disk.Location, ref Regs);
			disk.Channel.WriteB(IDERegister.irAlt, 0x02);   // nIEN = 1
			try
			{
				Regs[IDERegister.ir2] = 1;
				Regs[IDERegister.ir7] = (byte)ATACommands.atacReadLongLBA28;
				ATAResult result = ATAResult.ataOk;

				result = disk.Channel.ProcessATACommand(Regs, buffer, DataDirection.ddIn, timeout, disk.SectorSize, ref Tmp);

				if (result != ATAResult.ataOk)
					return result;

				// Waits up to 10000 for ready. Only a ready timeout is returned here; other wait
				// results fall through.
				if (disk.Channel.WaitRDY(disk.Location, 10000) == ATAResult.ataRDYTimeout)
					return ATAResult.ataRDYTimeout;

				// Four more 16-bit words are read from the data register beyond the SectorSize
				// bytes already transferred, and discarded.
				for (int i = 0; i < 4; i++)
					disk.Channel.ReadW(IDERegister.ir0, disk.Location);

				// Checked after draining, so the extra words are consumed even when the length is
				// wrong.
				if (Tmp != disk.SectorSize)
					return ATAResult.ataERR;
				return result;
			}
			finally	
			{
				// INTRQ enabled
				disk.Channel.WriteB(IDERegister.irAlt, 0x00);   
			}
		}

		/// <summary>
		/// Reads sectorCount long sectors one by one, each into its own SectorSize slice of buffer
		/// at offset i*SectorSize. It stops at the first failure.
		/// </summary>
		public static ATAResult ReadLong(ATADisk disk, ulong sector, int sectorCount, Segment buffer, uint timeout)
		{
			for (int i = 0; i < sectorCount; i++)
			{
				ATAResult result = (ATASpecification.ReadLong(disk, sector + (ulong)i,
				  new Segment(buffer, (uint)(i * disk.SectorSize), disk.SectorSize), timeout));
				if (result != ATAResult.ataOk)
					return result;
			}
			return ATAResult.ataOk;
		}

		public static ATAResult ReadLong(ATADisk disk, ulong sector, Segment buffer, uint timeout)
		{
			// The LBA28 long read is tried only for sectors at or below MAX_LBA28_SECTOR. Any
			// failure there, or a higher sector, falls back to ReadLongSCT.
			if (sector <= MAX_LBA28_SECTOR)
			{
				ATAResult result = ReadLongLBA28(disk, sector, buffer, timeout);
				if (result == ATAResult.ataOk)
					return result;
			}
			ATAResult res = ReadLongSCT(disk, sector, buffer, timeout);
			return res;
		}

		/// <summary>
		/// Writes one command sector to log 0xe0 through the GPL path. Zero high-order bytes go
		/// first in a call whose result is ignored, then the write with count 1 follows.
		/// </summary>
		public static ATAResult SCTIssueCommand_GPL(ATADisk disk, Segment commandSector, uint timeout)
		{
			uint Tmp = 0;

			ATARegisters regs = new ATARegisters();
			regs[IDERegister.ir2] = 0;
			regs[IDERegister.ir4] = 0;
			disk.Channel.ProcessATACommand(regs, null, DataDirection.ddNone, timeout, 0, ref Tmp);

			regs = new ATARegisters();
			regs[IDERegister.ir2] = 1;
			regs[IDERegister.ir3] = 0xe0;
			regs[IDERegister.ir4] = 0;
			regs[IDERegister.ir7] = 0x3f;

			ATAResult result = disk.Channel.ProcessATACommand(regs, commandSector, DataDirection.ddOut, timeout,
			  ATAConvertation.sATADataSectorSize, ref Tmp);
			if (result != ATAResult.ataOk)
			{
				int status = disk.Channel.ReadB(IDERegister.ir1);
				int ir2 = disk.Channel.ReadB(IDERegister.ir2);
				int ir3 = disk.Channel.ReadB(IDERegister.ir3);
				int ir4 = disk.Channel.ReadB(IDERegister.ir4);
				int ir5 = disk.Channel.ReadB(IDERegister.ir5);
				return result;
			}

			// A transfer shorter or longer than one sector is reported as ataERR.
			if (Tmp != ATAConvertation.sATADataSectorSize)
				return ATAResult.ataERR;
			return ATAResult.ataOk;
		}

		/// <summary>
		/// Same two-step pattern as SCTIssueCommand_GPL, reading `sectors` sectors from log 0xe1.
		/// The byte count must match sectors*SectorSize exactly.
		/// </summary>
		public static ATAResult SCTReadData_GPL(ATADisk disk, int sectors, Segment buffer, uint timeout)
		{
			uint Tmp = 0;

			ATARegisters regs = new ATARegisters();
			regs[IDERegister.ir2] = 0;
			regs[IDERegister.ir4] = 0;
			disk.Channel.ProcessATACommand(regs, null, DataDirection.ddNone, timeout, 
				ATAConvertation.sATADataSectorSize, ref Tmp);

			regs = new ATARegisters();
			regs[IDERegister.ir2] = 2; //page number 2
			regs[IDERegister.ir3] = 0xe1; //log address 0xe1
			regs[IDERegister.ir4] = 0;
			regs[IDERegister.ir7] = (byte)ATACommands.atacReadLogGPL;

			ATAResult result = disk.Channel.ProcessATACommand(regs, buffer, DataDirection.ddIn, timeout,
			  (uint)(sectors * disk.SectorSize), ref Tmp);
			if (result != ATAResult.ataOk)
			{
				int status = disk.Channel.ReadB(IDERegister.ir1);
				int ir2 = disk.Channel.ReadB(IDERegister.ir2);
				int ir3 = disk.Channel.ReadB(IDERegister.ir3);
				int ir4 = disk.Channel.ReadB(IDERegister.ir4);
				int ir5 = disk.Channel.ReadB(IDERegister.ir5);
				return result;
			}

			if (Tmp != sectors * disk.SectorSize)
				return ATAResult.ataERR;
			return ATAResult.ataOk;
		}

		/// <summary>
		/// Returns null on a failed command or a transfer that is not exactly SectorSize bytes.
		/// Otherwise it marshals the sector into an SCTStatusSector.
		/// </summary>
		public static SCTStatusSector? SCTReadStatus_GPL(ATADisk disk, uint timeout)
		{
			uint Tmp = 0;

			Segment sector = new Segment(ATAConvertation.sATADataSectorSize);

			ATARegisters regs = new ATARegisters();
			regs[IDERegister.ir2] = 0; //page number 0
			regs[IDERegister.ir3] = 0; //log address 0x00
			regs[IDERegister.ir4] = 0; //
			disk.Channel.ProcessATACommand(regs, null, DataDirection.ddNone, timeout, 0, ref Tmp);

			regs = new ATARegisters();
			regs[IDERegister.ir2] = 1; //page number 1
			regs[IDERegister.ir3] = 0xe0; //log address 0xe0
			regs[IDERegister.ir4] = 0;
			// ir6 carries only the device bit here, without the 0xe0 bits used by the sector
			// commands.
			regs[IDERegister.ir6] = (byte)((byte)(disk.Location) << 4);
			regs[IDERegister.ir7] = (byte)ATACommands.atacReadLogGPL;

			ATAResult result = disk.Channel.ProcessATACommand(regs, sector, DataDirection.ddIn, timeout,
			  ATAConvertation.sATADataSectorSize, ref Tmp);
			if (result != ATAResult.ataOk)
				return null;

			// The requested length is sATADataSectorSize but the check is against disk.SectorSize,
			// so both must be equal for a non-null result.
			if (Tmp != disk.SectorSize)
				return null;

			return (SCTStatusSector)System.Runtime.InteropServices.Marshal.PtrToStructure(sector.Data, typeof(SCTStatusSector));
		}

		/// <summary>
		/// SMART-path counterpart of SCTIssueCommand_GPL. It is a single command with no high-order
		/// pre-write, and succeeds only when exactly one data sector is transferred.
		/// </summary>
		public static ATAResult SCTIssueCommand_SMART(ATADisk disk, Segment commandSector, uint timeout)
		{
			ATARegisters regs = new ATARegisters();
			regs[IDERegister.ir1] = (byte)ATAFeatures.atafSmartWriteLog;
			regs[IDERegister.ir2] = 1; //one sector
			regs[IDERegister.ir3] = 0xe0; //log address 0xe0
			regs[IDERegister.ir4] = 0x4f;
			regs[IDERegister.ir5] = 0xc2;
			regs[IDERegister.ir6] = (byte)((byte)(disk.Location) << 4);
			regs[IDERegister.ir7] = (byte)ATACommands.atacSmart;

			uint tmp = 0;
			ATAResult result = disk.Channel.ProcessATACommand(regs, commandSector, DataDirection.ddOut, timeout,
			  ATAConvertation.sATADataSectorSize, ref tmp);
			if (result != ATAResult.ataOk)
			{
				int status = disk.Channel.ReadB(IDERegister.ir1);
				int ir2 = disk.Channel.ReadB(IDERegister.ir2);
				int ir3 = disk.Channel.ReadB(IDERegister.ir3);
				int ir4 = disk.Channel.ReadB(IDERegister.ir4);
				int ir5 = disk.Channel.ReadB(IDERegister.ir5);
				return result;
			}

			if (tmp != ATAConvertation.sATADataSectorSize)
				return ATAResult.ataERR;
			return ATAResult.ataOk;
		}

		public static ATAResult SCTReadData_SMART(ATADisk disk, int sectors, Segment buffer, uint timeout)
		{
			ATARegisters regs = new ATARegisters();
			regs[IDERegister.ir1] = (byte)ATAFeatures.atafSmartReadLog;
			// The count is truncated to 8 bits, so 256 sectors would be sent as 0.
			regs[IDERegister.ir2] = (byte)sectors;
			regs[IDERegister.ir3] = 0xe1; //log address 0xe1
			regs[IDERegister.ir4] = 0x4f;
			regs[IDERegister.ir5] = 0xc2;
			regs[IDERegister.ir6] = (byte)((byte)(disk.Location) << 4);
			regs[IDERegister.ir7] = (byte)ATACommands.atacSmart;

			uint tmp = 0;
			ATAResult result = disk.Channel.ProcessATACommand(regs, buffer, DataDirection.ddIn,
			  timeout, (uint)(sectors * disk.SectorSize), ref tmp);

			if (result != ATAResult.ataOk)
			{
				int status = disk.Channel.ReadB(IDERegister.ir1);
				int ir2 = disk.Channel.ReadB(IDERegister.ir2);
				int ir3 = disk.Channel.ReadB(IDERegister.ir3);
				int ir4 = disk.Channel.ReadB(IDERegister.ir4);
				int ir5 = disk.Channel.ReadB(IDERegister.ir5);
				return result;
			}
			if (tmp != sectors * disk.SectorSize)
				return ATAResult.ataERR;
			return ATAResult.ataOk;
		}

		/// <summary>
		/// Mirror of SCTReadData_SMART with the write-log feature and direction out. The byte count
		/// must equal sectors*SectorSize.
		/// </summary>
		public static ATAResult SCTWriteData_SMART(ATADisk disk, int sectors, Segment buffer, uint timeout)
		{
			ATARegisters regs = new ATARegisters();
			regs[IDERegister.ir1] = (byte)ATAFeatures.atafSmartWriteLog;
			regs[IDERegister.ir2] = (byte)sectors;
			regs[IDERegister.ir3] = 0xe1; //log address 0xe1
			regs[IDERegister.ir4] = 0x4f;
			regs[IDERegister.ir5] = 0xc2;
			regs[IDERegister.ir6] = (byte)((byte)(disk.Location) << 4);
			regs[IDERegister.ir7] = (byte)ATACommands.atacSmart;

			uint tmp = 0;
			ATAResult result = disk.Channel.ProcessATACommand(regs, buffer, DataDirection.ddOut,
			  timeout, (uint)(sectors * disk.SectorSize), ref tmp);
			if (result != ATAResult.ataOk)
			{
				int status = disk.Channel.ReadB(IDERegister.ir1);
				int ir2 = disk.Channel.ReadB(IDERegister.ir2);
				int ir3 = disk.Channel.ReadB(IDERegister.ir3);
				int ir4 = disk.Channel.ReadB(IDERegister.ir4);
				int ir5 = disk.Channel.ReadB(IDERegister.ir5);
				return result;
			}
			if (tmp != sectors * disk.SectorSize)
				return ATAResult.ataERR;
			return ATAResult.ataOk;
		}

		/// <summary>
		/// Reads log 0xe0 through SMART into a fresh sector. Returns null on a failed command or a
		/// transfer other than SectorSize bytes.
		/// </summary>
		public static SCTStatusSector? SCTReadStatus_SMART(ATADisk disk, uint timeout)
		{
			uint tmp = 0;

			ATARegisters regs = new ATARegisters();
			regs[IDERegister.ir1] = (byte)ATAFeatures.atafSmartReadLog;
			regs[IDERegister.ir2] = 1; //page number 1
			regs[IDERegister.ir3] = 0xe0; //log address 0xe0
			regs[IDERegister.ir4] = 0x4f;
			regs[IDERegister.ir5] = 0xc2;
			regs[IDERegister.ir6] = (byte)((byte)(disk.Location) << 4);
			regs[IDERegister.ir7] = (byte)ATACommands.atacSmart;

			Segment sector = new Segment(ATAConvertation.sATADataSectorSize);
			ATAResult result = disk.Channel.ProcessATACommand(regs, sector, DataDirection.ddIn,
			  timeout, disk.SectorSize, ref tmp);
			if (result != ATAResult.ataOk)
				return null;

			if (tmp != disk.SectorSize)
				return null;

			return (SCTStatusSector)System.Runtime.InteropServices.Marshal.PtrToStructure(
				sector.Data, typeof(SCTStatusSector));
		}

		/// <summary>
		/// Sequence: check support, read SCT status, send a key with FunctionCode 1 for the sector,
		/// read two sectors from log 0xe1, then copy the first SectorSize bytes into buffer.
		/// </summary>
		public static ATAResult ReadLongSCT(ATADisk disk, ulong sector, Segment buffer, uint timeout)
		{
			if (!disk.DeviceInfo.SCT_LongSectorSupported)
				return ATAResult.ataERR;

			// An undersized buffer throws, where every other failure here is returned as an
			// ATAResult.
			if (buffer.Size < disk.SectorSize)
				throw new Exception("Buffer size less than required");

			SCTStatusSector? status = SCTReadStatus_SMART(disk, timeout);
			if (!status.HasValue)
				return ATAResult.ataERR;

			SCTLongSectorAccessKeySector key = new SCTLongSectorAccessKeySector();
			key.ActionCode = 1;
			key.FunctionCode = 1;
			key.LBA = sector;
			Segment regSegment = new Segment(ATAConvertation.sATADataSectorSize);
			regSegment.FillZero();
			System.Runtime.InteropServices.Marshal.StructureToPtr(key, regSegment.Data, false);
			ATAResult result = SCTIssueCommand_SMART(disk, regSegment, timeout);
			if (result != ATAResult.ataOk)
				return result;

			uint regs234 = disk.Channel.ReadB(IDERegister.ir2);
			uint regs345 = disk.Channel.ReadB(IDERegister.ir3);
			uint regs456 = disk.Channel.ReadB(IDERegister.ir4);
			uint regs567 = disk.Channel.ReadB(IDERegister.ir5);

			// The log data is read as two sectors; only the first is passed to the caller.
			Segment sctSector = new Segment(disk.SectorSize * 2);
			result = SCTReadData_SMART(disk, 2, sctSector, timeout);
			if (result != ATAResult.ataOk)
				return result;

			Segment.HLCopyMemory(buffer.Data, sctSector.Data, disk.SectorSize);
			return ATAResult.ataOk;
		}

		/// <summary>Make read sector of LBA48 device</summary>
		/// <param Name="disk">Disk</param>
		/// <param Name="LBA">Device LBA address(es)</param>
		/// <param Name="SectorCount">Count of sectors to read</param>
		/// <param Name="Buffer">Buffer for READ operation</param>
		/// <param Name="Timeout">Timeout for command</param>
		/// <returns>ATA result</returns>
		public static ATAResult ReadSectorsLBA48(ATADisk disk, ulong LBA, UInt32 SectorCount, Segment Buffer, uint Timeout)
		{
			// LBA48 read under lockObject: high-order count and address bytes in a first call
			// whose result is ignored, then the low-order bytes with the read command.
			ATARegisters Regs = new ATARegisters();
			uint Tmp = 0;
			// 65536 is the largest count. It encodes as 0 in both halves, since (byte)(0x10000 >>
			// 8) and 0x10000 & 0xff are both 0.
			if (SectorCount > 65536)
				return ATAResult.ataERR;
			// As in the LBA28 read, the count is clipped to whole sectors that fit in Buffer.
			if (SectorCount * disk.SectorSize > Buffer.Size)
				SectorCount = Buffer.Size / disk.SectorSize;
			lock (lockObject)
			{
				Regs[IDERegister.ir2] = (byte)(SectorCount >> 8);
				Regs[IDERegister.ir3] = (byte)((LBA >> 24) & 0xff);
				Regs[IDERegister.ir4] = (byte)((LBA >> 32) & 0xff);
				Regs[IDERegister.ir5] = (byte)((LBA >> 40) & 0xff);
				Regs[IDERegister.ir6] = (byte)(((byte)disk.Location << 4) | 0xe0);
				disk.Channel.ProcessATACommand(Regs, Buffer, DataDirection.ddNone, Timeout, 0, ref Tmp);

				Regs[IDERegister.ir2] = (byte)((SectorCount & 0xff));
				Regs[IDERegister.ir3] = (byte)((LBA));
				Regs[IDERegister.ir4] = (byte)((LBA >> 8) & 0xff);
				Regs[IDERegister.ir5] = (byte)((LBA >> 16) & 0xff);
				Regs[IDERegister.ir6] = (byte)(((byte)disk.Location << 4) | 0xe0);
				Regs[IDERegister.ir7] = (byte)ATACommands.atacReadLBA48;
				// Unlike ReadSectorsLBA28, the transferred byte count is not checked here.
				ATAResult Result = disk.Channel.ProcessATACommand(Regs, Buffer, DataDirection.ddIn, Timeout, SectorCount * disk.SectorSize, ref Tmp);
				return Result;
			}
		}

		#endregion

		#region WriteSectors

		/// <summary>Make write sector(s)</summary>
		/// <param Name="disk">Physical device</param>
		/// <param Name="start_sector">Device LBA address(es)</param>
		/// <param Name="buffer">Buffer for WRITE operation</param>
		/// <param Name="sectorCount">Count of sectors to write</param>
		/// <param Name="timeout">Timeout for command</param>
		/// <returns>ATA result</returns>
		internal static ATAResult WriteSectors(ATADisk disk, ulong start_sector,
			Segment buffer, uint sectorCount, uint timeout, IOMode mode)
		{
			// This method takes buffer before sectorCount, while ATACommandsDMA.WriteSectors takes
			// sectorCount first.
			if(mode == IOMode.PIO)
				return WriteSectorsPIO(disk, start_sector, buffer, sectorCount, timeout);
			return ATACommandsDMA.WriteSectors(disk, start_sector, sectorCount, buffer, timeout);
		}

		internal static ATAResult WriteSectorsPIO(ATADisk disk, ulong start_sector,
		 Segment buffer, uint sectorCount, uint timeout)
		{
			if (disk.IsLBA48Supported == true)
				return WriteSectorsLBA48(disk, start_sector, buffer, sectorCount, timeout);
			// The lambda reorders InLBA28Parts' (lba, count, part) into WriteSectorsLBA28's
			// (address, segment, count) order.
			return InLBA28Parts(disk, start_sector, sectorCount, buffer,
				(lba, count, part) => WriteSectorsLBA28(disk, lba, part, count, timeout));
		}
		
		/// <summary>Make write sector(s)</summary>
		internal static ATAResult WriteSectorsLBA28(ATADisk disk, ulong address, Segment sector, uint sectors_count, uint timeout)
		{
			ATARegisters Regs = new ATARegisters();
			uint Tmp = 0;
			if (sectors_count > 256)
				return ATAResult.ataERR;
			// An undersized buffer fails the write instead of clipping the count, as the read
			// paths do.
			if (sectors_count * disk.SectorSize > sector.Size)
				return ATAResult.ataERR;
			PutLBA28TORegs((uint)address, (byte)disk.Location, ref Regs);
			if (sectors_count < 256)
				Regs[IDERegister.ir2] = (byte)sectors_count;
			else
				Regs[IDERegister.ir2] = 0;
			Regs[IDERegister.ir7] = (byte)ATACommands.atacWriteLBA28;
			ATAResult Result = disk.Channel.ProcessATACommand(Regs, sector, DataDirection.ddOut, 
				timeout, sectors_count * disk.SectorSize, ref Tmp);
			return Result;
		}

		/// <summary>Make write sector(s). [in]Lba address of sector [in]Block data for write operation [in]Sector counter</summary>
		internal static ATAResult WriteSectorsLBA48(ATADisk disk, ulong address, Segment sector, uint sectors_count, uint timeout)
		{
			ATARegisters Regs = new ATARegisters();
			uint Tmp = 0;

			// Same limits and two-step LBA48 register sequence as ReadSectorsLBA48, with the write
			// command and direction out. An undersized buffer returns ataERR.
			if (sectors_count > 65536)
				return ATAResult.ataERR;
			if (sectors_count * disk.SectorSize > sector.Size)
				return ATAResult.ataERR;
			lock (lockObject)
			{
				Regs[IDERegister.ir2] = (byte)(sectors_count >> 8);
				Regs[IDERegister.ir3] = (byte)((address >> 24) & 0xff);
				Regs[IDERegister.ir4] = (byte)((address >> 32) & 0xff);
				Regs[IDERegister.ir5] = (byte)((address >> 40) & 0xff);
				Regs[IDERegister.ir6] = (byte)(((byte)disk.Location << 4) | 0xe0);
				disk.Channel.ProcessATACommand(Regs, sector, DataDirection.ddNone, timeout, 0, ref Tmp);
				Regs[IDERegister.ir2] = (byte)(sectors_count & 0xff);
				Regs[IDERegister.ir3] = (byte)((address));
				Regs[IDERegister.ir4] = (byte)((address >> 8) & 0xff);
				Regs[IDERegister.ir5] = (byte)((address >> 16) & 0xff);
				Regs[IDERegister.ir6] = (byte)(((byte)disk.Location << 4) | 0xe0);
				Regs[IDERegister.ir7] = (byte)ATACommands.atacWriteLBA48;
				ATAResult Result = disk.Channel.ProcessATACommand(Regs, sector, DataDirection.ddOut,
					timeout, sectors_count * disk.SectorSize, ref Tmp);
				return Result;
			}
		}

		#endregion

		/// <summary>
		/// Convenience overload that takes channel and location from the disk.
		/// </summary>
		public static ATAResult SpinDown(ATADisk disk, uint timeout)
		{
			return SpinDown(disk.Channel, disk.Location, timeout);
		}

		public static ATAResult SpinDown(ATAChannel channel, ATADeviceLocation location, uint timeout)
		{
			uint tmp = 0;
			Segment sSeg = new Segment(ATAConvertation.sATAData512Size);
			sSeg.FillZero();
			var regs = new ATARegisters();
			regs[IDERegister.ir2] = 0;
			// 160 is 0xA0; the location shifted to bit 4 selects the device.
			regs[IDERegister.ir6] = (byte)(((byte)location << 4) | 160);
			regs[IDERegister.ir7] = 0xE0;
			return channel.ProcessATACommand(regs, sSeg, DataDirection.ddNone, timeout,
			  0, ref tmp);
		}

		/// <summary>
		/// Generic set-features call: the feature code goes in ir1 and its argument in ir2. No data
		/// phase, with a fixed timeout of 2000.
		/// </summary>
		public static ATAResult SetFeature(ATAChannel channel, ATADeviceLocation location, byte command, byte subcommand)
		{
			var regs = new ATARegisters();
			regs[IDERegister.ir6] = (byte)(((byte)location << 4) | 224);
			regs[IDERegister.ir2] = subcommand;
			regs[IDERegister.ir1] = command;
			regs[IDERegister.ir7] = (byte)ATACommands.atacSetFeatures;
			var tmp = (uint)0;
			return channel.ProcessATACommand(regs, null, DataDirection.ddNone,
			  2000, 0, ref tmp);
		}

		public static ATAResult SetReadLookAhead(ATADisk disk, bool isEnable)
		{
			// true sends feature 0xAA and false sends 0x55, both with subcommand 0.
			if (isEnable)
				return SetFeature(disk.Channel, disk.Location, 0xAA, 0x00);
			else
				return SetFeature(disk.Channel, disk.Location, 0x55, 0x00);
		}
	}
}
