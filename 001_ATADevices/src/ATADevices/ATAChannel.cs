/*
 * Keeps the two device slots of an ATA channel (master at index 0, slave at index 1) and the
 * owning controller. It leaves register access, status reads, identify, reset and command
 * execution to subclasses. Rescan runs identify on the master, then on the slave unless the master
 * timed out or was aborted. RescanLocation puts a disk, CD-ROM or unknown device into the slot,
 * based on the identify result and a fresh immediate status. WaitRDY and WaitWhileBusy poll
 * ReadStatusImmediate about every 10 ms until the device is ready or not busy, the timeout passes,
 * or they see the shared __Aborted flag that AbortCurrentOperation sets.
 */
using System;
using System.Threading;
using Common;
using OSServices;
using ATADevices;
using ATADevices.Ethernet;
using NetFSTools;
using Communication;

namespace ATADevices
{
    /// <summary>
    /// Канал
    /// </summary>
    public abstract class ATAChannel
    {
        /// <summary>
        /// Время в течение которого ждать ответа на команду Identify Device (Identify Packet Device)
        /// </summary>
        public const int DEFAULT_IDENTIFY_TIMEOUT = 20000; //20сек

        #region ---- Внутреннее состояние сервиса обнаружения устройств ----

        /// <summary>
        /// Two-slot array: index 0 is master and index 1 is slave, as MasterDevice, SlaveDevice and
        /// RescanLocation index it. The Devices getter returns this same array, so writes through
        /// it replace slots directly.
        /// </summary>
        ATADevice[] __Devices;
        ATAController __Controller;
        /// <summary>
        /// Set by AbortCurrentOperation and cleared by CancelAbortCurrentOperation, or by WaitRDY
        /// when it reports the abort. WaitWhileBusy reads the flag but leaves it set.
        /// </summary>
        protected bool __Aborted = false;

        #endregion

        #region ---- Констуркторы ----

        public ATAChannel(ATAController AController)
        {
            __Controller = AController;
            // Both slots start as unknown devices, so the getters return an object even before any
            // rescan.
            __Devices = new ATADevice[] { new ATAUnknownDevice(this, ATADeviceLocation.dlMaster), new ATAUnknownDevice(this, ATADeviceLocation.dlSlave) };
        }

        #endregion

        #region ---- Открытые интерфейсы ----		
        public bool IsAborted
		{
			get { return __Aborted; }
		}
		public virtual DriveMateGPIO DeviceGPIO
		{
			get { return null; }
		}

		internal virtual ISCSI SCSI
		{
			get { return null; }
		}
		public ATAController Controller
		{
			get { return __Controller; }
		}

		public ATADevice[] Devices
		{
			get { return __Devices; }
		}

		public ATADevice MasterDevice
		{
			get { return __Devices[0]; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				__Devices[0] = value;
			}
		}

		public ATADevice SlaveDevice
		{
			get { return __Devices[1]; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				__Devices[1] = value;
			}
        }
        #endregion

        #region ---- Закрытые интерфейсы ----

        /// <summary>
        /// Maps the location to a slot index (dlMaster gives 0, any other value gives 1) and runs
        /// IdentifyDevice with the given timeout. The identify status is returned unchanged;
        /// updating the slot is a side effect.
        /// </summary>
        protected ATAIdentifyStatus RescanLocation(ATADeviceLocation location, int identifyCommandTimeout)
        {
            int index;
            if (location == ATADeviceLocation.dlMaster)
                index = 0;
            else
                index = 1;

            ATADeviceInfo atadevinfo = new ATADeviceInfo();
            ATAIdentifyStatus identstatus = IdentifyDevice(location, identifyCommandTimeout, ref atadevinfo);

            // Status is read after identify. If it is not valid, the slot becomes an unknown
            // device whatever identify reported, so idsDiskDetected with an invalid status still
            // yields ATAUnknownDevice.
            ATAStatus aStatus = ReadStatusImmediate(location);
            if (!aStatus.IsValid())
            {
                __Devices[index] = new ATAUnknownDevice(this, location);
                return identstatus;
            }

            switch (identstatus)
            {
                case ATAIdentifyStatus.idsDiskDetected:
                    // Ethernet channels get the DSEthernetDisk subtype. Both disk types receive
                    // the info that IdentifyDevice filled through the ref argument.
                    __Devices[index] = this is DSEthernetChannel ? new DSEthernetDisk(this, location, atadevinfo) : new ATADisk(this, location, atadevinfo);
                    break;
                case ATAIdentifyStatus.idsCDROMDetected:
                    __Devices[index] = new ATACDROM(this, location);
                    break;
                case ATAIdentifyStatus.idsNotDetected:
                    __Devices[index] = new ATAUnknownDevice(this, location);
                    break;
                // On timeout or abort, the slot is reset only for an Ethernet channel whose
                // IsTarget is true. In every other case the previous device stays in the slot.
                case ATAIdentifyStatus.idsTimeoutOrAbort:
                    DSEthernetChannel ch = this as DSEthernetChannel;
                    if (ch != null && ch.IsTarget)
                        __Devices[index] = new ATAUnknownDevice(this, location);
                    break;
            }
            return identstatus;
        }

        #endregion

        #region ---- Абстрактные интерфейсы ----
        public abstract PortCommutation Port { get; set; }

        /// <summary>
		/// Записывает в указанный регистр байт
		/// </summary>
		/// <param name="reg">Регистр в который будет производиться запись</param>
		/// <param name="value">Записываемый байт</param>
        public abstract void WriteB(IDERegister reg, byte value);
        /// <summary>
        /// Записывает в указанный регистр 16-битное значение.
        /// </summary>
        /// <param name="reg">Регистр в который будет производиться запись</param>
        /// <param name="value">Записываемое значение</param>
        public abstract void WriteW(IDERegister reg, ushort value);

        /// <summary>
        /// Читает байт из указанного регистра.
        /// </summary>
        /// <param name="reg">Регистр из которого читается байт</param>
        /// <returns>Прочитанный байт</returns>
        public abstract byte ReadB(IDERegister reg);

        /// <summary>
        /// Читает 16-битное значение из указанного регистра.
        /// </summary>
        /// <param name="reg">Регистр из которого читается байт</param>
        /// <returns>Прочитанное значение</returns>
        public abstract ushort ReadW(IDERegister reg, ATADeviceLocation location);

        /// <summary>
        /// Fills DeviceInfo through ref. RescanLocation passes a freshly created object and later
        /// hands it to the disk constructors.
        /// </summary>
        public abstract ATAIdentifyStatus IdentifyDevice(ATADeviceLocation Location, int timeout, ref ATADeviceInfo DeviceInfo);
        public abstract ATAStatus ReadStatus(ATADeviceLocation location);
        public abstract ATAStatus ReadStatusImmediate(ATADeviceLocation location);
        public abstract ATAResult ProcessATACommand(ATARegisters Regs, Segment Data, DataDirection Direction, uint RDYTimeout, uint TransferSize, ref uint TransferredBytes, bool udma = false);
		public abstract void Reset(ATADeviceLocation location);
        public abstract ATAStatus GetStatusForMonitor(ATADeviceLocation Location);
        public abstract uint ReadSectorDirect(Segment Sector);
        public abstract uint WriteSectorDirect(Segment sector);

        #endregion

        #region ---- Функционал ----

        /// <summary>
        /// Дожидается появления статуса DRQ, возвращая FALSE в случае истечения таймаута
        /// </summary>
        /// <param name="millis">Таймаут в мс.</param>
        [Obsolete("Use of WaitDRQ is prohibited. Use WaitRDY instead", true)]
		public ATAResult WaitDRQ(ATADeviceLocation Location, uint millis)
		{
            throw new Exception("WaitDRQ is deprecated");
		}

		/// <summary>
		/// Дожидается устройства до готовности, возвращая FALSE в случае истечения таймаута
		/// </summary>
		/// <param name="millis">В миллисекундах время ожидания готовности</param>
		/// <returns>Результат ожидания готовности</returns>
		public ATAResult WaitRDY(ATADeviceLocation location, uint millis)
		{
			TimeCounter tc = new TimeCounter(10);
			try
			{
				var status = this.ReadStatusImmediate(location);//w/o this line crash CDROM dies because busy isn't cleared
				tc.Enabled = true;
				// Loops while busy is set, ready or drsc is clear, or the status is invalid. The
				// first status is read before the counter is enabled.
				while (status.busy || !status.ready || !status.drsc || !status.IsValid())
				{
					status = this.ReadStatusImmediate(location);
					// The timeout check comes before the sleep and the abort check, so a timed-out
					// loop exits without consuming the abort flag.
					if (tc.Counter > millis)
						break;
					Thread.Sleep(10);
					if (this.__Aborted)
					{
						// Clearing the flag here means one AbortCurrentOperation call aborts
						// exactly one WaitRDY.
						__Aborted = false;
						return ATAResult.ataUserAborted;
					}
				}
				// Timeout is reported only if the counter passed millis and the last status still
				// fails the test. A device that became ready on the final read yields ataOk.
				if (tc.Counter > millis)
					if (status.busy || !status.ready || !status.drsc || !status.IsValid())
						return ATAResult.ataRDYTimeout;
				return ATAResult.ataOk;
			}
			finally
			{
				// The counter is disabled and disposed on every exit path, including the abort
				// return and exceptions from ReadStatusImmediate.
				tc.Enabled = false;
				tc.Dispose();
			}
		}

		/// <summary>
		/// Ждет пока устройство находится в состоянии Busy
		/// </summary>
		/// <param name="durationMs">Длительность в мс.</param>
		/// <param name="currentStatus">Текущий статус устройства на момент выхода из метода</param>
        public ATAResult WaitWhileBusy(ATADeviceLocation location, int durationMs, out ATAStatus currentStatus)
        {
            // Elapsed time is estimated at 10 ms per iteration rather than measured, so time spent
            // reading status is not counted. With durationMs 100, the loop gives up on the 11th
            // iteration, when counter reaches 110.
            int counter = 0 ;
            bool timeout = false;
            currentStatus = ReadStatusImmediate(location);
            while (currentStatus.busy)
            {
                currentStatus = ReadStatusImmediate(location);
                Thread.Sleep(10);
                counter += 10;

                if (counter > durationMs)
                {
                    timeout = true;
                    break;
                }

                // Returns without clearing __Aborted, unlike WaitRDY, so the flag stays set for
                // later waits.
                if (IsAborted)
                    return ATAResult.ataUserAborted;
            }
			// If the device is not busy on entry, the loop is skipped and ataOk returns with that
			// first status. On timeout, currentStatus holds the last status, which is still busy.
			if (timeout)
				return ATAResult.ataRDYTimeout;
            return ATAResult.ataOk;
        }

        /// <summary>
        /// Resets both slots to unknown devices without touching the hardware.
        /// </summary>
        public void UndetectDevices()
        {
            __Devices[0] = new ATAUnknownDevice(this, ATADeviceLocation.dlMaster);
            __Devices[1] = new ATAUnknownDevice(this, ATADeviceLocation.dlSlave);
        }

        public virtual void Rescan()
        {
            Rescan(DEFAULT_IDENTIFY_TIMEOUT);
        }

        /// <summary>
        /// The master's result matters only as a gate: the slave is probed unless the master
        /// returned idsTimeoutOrAbort.
        /// </summary>
        public virtual void Rescan(int identifyCommandTimeout)
        {
            if(RescanLocation(ATADeviceLocation.dlMaster, identifyCommandTimeout) != ATAIdentifyStatus.idsTimeoutOrAbort)
                RescanLocation(ATADeviceLocation.dlSlave, identifyCommandTimeout);
        }
				
		public virtual void AbortCurrentOperation()
		{
			__Aborted = true;
		}

        public virtual void CancelAbortCurrentOperation(ATADeviceLocation location)
        {
            __Aborted = false;
        }

        /// <summary>
        /// Any location other than dlSlave gets the master value written to ir6.
        /// </summary>
        public virtual void InitChannel(ATADeviceLocation aTADeviceLocation)
        {
            if (aTADeviceLocation == ATADeviceLocation.dlSlave)
                WriteB(IDERegister.ir6, 0xF0);
            else
                WriteB(IDERegister.ir6, 0xE0);
        }

        /// <summary>
        /// Applies DEFAULT_IDENTIFY_TIMEOUT (20000 ms) to the abstract IdentifyDevice.
        /// </summary>
        public virtual ATAIdentifyStatus IdentifyDevice(ATADeviceLocation Location, ref ATADeviceInfo deviceInfo)
        {
            return IdentifyDevice(Location, DEFAULT_IDENTIFY_TIMEOUT, ref deviceInfo);
        }
		#endregion
	}
}
