/*
 * Drives a disk reached over an Ethernet channel by turning each operation into a CommandPacket
 * addressed by controller, channel and device index. Packets go out through the channel's
 * CommandPacketRouter. Control commands use Router.Send and read the reply's parameter array.
 * Data-heavy commands serialize the packet with a QuickCommandSerializer, send it with
 * SendQuickCommand and decode the reply with a command-specific parser. Each reply is checked
 * against the parameter count that command expects, and most mismatches throw
 * CommunicationException. The disk also keeps state taken from replies: last read and verification
 * times, last read status, whether the last SCSI operation failed, and a disk-to-disk copy flag
 * that the mode commands set and WriteSectors reads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common;
using Communication;
using Logger;
using NetFSTools;

namespace ATADevices.Ethernet
{
    public class DSEthernetDisk : ATADisk, ISCSI
    {
        /// <summary>
        /// Filled from VerifySectors and MediaScanRead replies, so it holds whichever of the two
        /// ran most recently.
        /// </summary>
        private int __LastVerificationTime;
        /// <summary>
        /// Set by ReadSectorsTimeout and by the buffered ReadSectorsLocally overload, together with
        /// __LastReadingStatus.
        /// </summary>
        private int __LastReadingTime;
        private ATAStatus __LastReadingStatus;
        private readonly byte __DeviceIndex;
        /// <summary>
        /// Set true by InitializeDiskToDiskCopyMode and by ChangeDiskMode with
        /// ImagingSourceToTarget. Cleared by SetStandardMode and by ChangeDiskMode with any other
        /// mode. While true, WriteSectors sends an empty data array instead of the buffer.
        /// </summary>
        private bool __DiskToDiskCopyModeEnabled;
        /// <summary>
        /// Show if last SCSI operation withe dsk has failed
        /// </summary>
        private bool __IsLastScsiOperationFailed = false;
        /// <summary>
        /// Holds the most recent packet built by WriteSectors.
        /// </summary>
        private CommandPacket __LastWrittingCommand;
        /// <summary>
        /// These two serializers are kept for the object's lifetime and Reset before each use. The
        /// other quick commands build a fresh serializer per call.
        /// </summary>
        private readonly QuickCommandSerializer __FlushDiskToDiskCopyStateSerializer;
        private readonly QuickCommandSerializer __PlanReadInCacheSerializer;
        /// <summary>
        /// Must be supplied through SetLargeDataHandler before ReadSectorsLocally(long, int) is
        /// called; otherwise that method throws InvalidOperationException.
        /// </summary>
        private DSEthernetSourceReadingHandler __LargeDataHandler;

        public DSEthernetDisk(ATAChannel channel, ATADeviceLocation location, ATADeviceInfo deviceInfo)
            : base(channel, location, deviceInfo)
        {
            if (channel == null)
            {
                throw new ArgumentNullException("channel");
            }
            if (deviceInfo == null)
            {
                throw new ArgumentNullException("deviceInfo");
            }
            // 0 for dlMaster and 1 for any other location. Fixed here and passed by
            // CreateCommandPacket into every packet this disk builds.
            __DeviceIndex = location == ATADeviceLocation.dlMaster ? (byte)0 : (byte)1;
            __FlushDiskToDiskCopyStateSerializer = new QuickCommandSerializer();
            __PlanReadInCacheSerializer = new QuickCommandSerializer();
        }

        /// <summary>
        /// Casts on every access, so the channel must be a DSEthernetChannel or an
        /// InvalidCastException is thrown.
        /// </summary>
        private CommandPacketRouter Router
        {
            get
            {
                return ((DSEthernetChannel)this.Channel).Router;
            }
        }

        public int LastVerificationTime
        {
            get { return __LastVerificationTime; }
        }

        public int LastReadingTime
        {
            get { return __LastReadingTime; }
        }

        public ATAStatus LastReadingStatus
        {
            get { return __LastReadingStatus; }
        }

        public bool DiskToDiskCopyModeEnabled
        {
            get { return __DiskToDiskCopyModeEnabled; }
        }

        public byte DeviceIndex
        {
            get { return __DeviceIndex; }
        }

        public bool IsLastScsiOperationFailed
        {
            get { return __IsLastScsiOperationFailed; }
        }


        /// <summary>
        /// Remember the last ATA command execution result
        /// To show error icon in interface
        /// </summary>
        /// <param name="result"></param>
        private void RememberLastOperationResult(SCSIResult result)
        {
            // Any value other than scsiOk counts as failure, including Postponed and scsiAborted.
            // The flag is overwritten on each call, so it reflects only the latest recorded
            // result.
            __IsLastScsiOperationFailed = (result != SCSIResult.scsiOk);
        }

        private void RegisterInOS()
        {
            // Only sends the command and ignores the reply. Waiting for the registration to take
            // effect is left to WaitForScsiRegistration.
            var commandPacket = CreateCommandPacket("ROS");
            this.Router.Send(commandPacket);   
        }

        private CommandPacket CreateCommandPacket(string commandName)
        {
            return CreateCommandPacket(commandName, false);
        }

        /// <summary>
        /// Every packet carries the controller's Index, the channel's ChannelIndex and
        /// __DeviceIndex. With no parameters the short constructor is used and isException is
        /// dropped. Otherwise both the flag and the parameters go into the packet. Channel and
        /// Controller are cast to the Ethernet types, so this works only under DSEthernetChannel
        /// and DSEthernetController.
        /// </summary>
        private CommandPacket CreateCommandPacket(string commandName, bool isException, params object[] parameters)
        {
            CommandPacket packet;
            var channel = ((DSEthernetChannel)this.Channel);
            var controller = (DSEthernetController)channel.Controller;
            if (parameters == null || parameters.Length == 0)
            {
                packet = new CommandPacket(commandName, controller.Index, channel.ChannelIndex, __DeviceIndex);
            }
            else
            {
                packet = new CommandPacket(commandName, controller.Index, channel.ChannelIndex, __DeviceIndex, isException, parameters);
            }
            return packet;
        }

        /// <summary>
        /// Queries IsRegisteredInOS once at once, then every 100 ms until it reports true or 15000
        /// ms of sleeping has passed. That is at most 1 + 150 = 151 queries, about 15 s. It returns
        /// the last answer, so false means the time ran out.
        /// </summary>
        private bool WaitForScsiRegistration()
        {
            var timeWaited = 0;
            const int checkRegistrationPeriod = 100;
            var result = IsRegisteredInOS();
            while (!result && timeWaited < 15000)
            {
                Thread.Sleep(checkRegistrationPeriod);
                timeWaited += checkRegistrationPeriod;
                result = IsRegisteredInOS();
            }
            return result;
        }

        internal void SetLargeDataHandler(DSEthernetSourceReadingHandler largeDataHandler)
        {
            if (largeDataHandler == null)
            {
                throw new ArgumentNullException("largeDataHandler");
            }
            __LargeDataHandler = largeDataHandler;
        }

        #region ISCSI Members



        public SCSI_BaseInquiryResult Inquiry(ATAChannel channel, byte LUN, ATADeviceLocation location, byte pageCode, ushort allocationLength, byte control)
        {
            if (channel == null)
            {
                throw new ArgumentNullException("channel");
            }
            // LUN, location, page code, allocation length and control are forwarded as parameters
            // in that order. The first reply parameter is a raw byte array that
            // Helper.BytesToStructure maps onto SCSI_BaseInquiryResult.
            var commandPacket = CreateCommandPacket("SI", false, LUN, location, pageCode, allocationLength, control);
            var response = Router.Send(commandPacket);
            if (response.Parameters.Length == 0)
            {
                throw new CommunicationException("Inquiry: wrong response");
            }
            var rawResult = (byte[])response.Parameters[0];
            var result = (SCSI_BaseInquiryResult)Helper.BytesToStructure(rawResult, typeof(SCSI_BaseInquiryResult));
            return result;
        }

        public void ReadCapacity(ATAChannel channel, byte LUN, ATADeviceLocation location
            , byte control, ulong LBA, out uint blockSize, out uint blockCount)
        {
            if (channel == null)
            {
                throw new ArgumentNullException("channel");
            }
            var commandPacket = CreateCommandPacket("SRC", false, LUN, location, control, LBA);
            var response = Router.Send(commandPacket);
            if (response.Parameters.Length == 0)
            {
                throw new CommunicationException("ReadCapacity: wrong response");
            }
            // Reply parameter 0 is the block size and parameter 1 the block count, each converted
            // with JavaTypeConverter.ToUInt.
            blockSize = JavaTypeConverter.ToUInt(response.Parameters[0]);
            blockCount = JavaTypeConverter.ToUInt(response.Parameters[1]);
        }

        public SCSIResult WriteSectors(ATADisk disk, byte LUN, ATADeviceLocation location, ulong LBA
            , ushort LBCount, byte control, Segment buffer, uint bytesPerLB, IOMode Mode, out uint bytesWritten)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            // чтобы загрузить данные в буфер, создаем передающий массив
            // он понадобится в любом случае, так как натив работает только с byte[]
            var rawData = __DiskToDiskCopyModeEnabled
                ? new byte[0]
                : Helper.CopyBytesFromSegment(buffer);
            // записываем в дату индекс диска.
            var device = location == ATADeviceLocation.dlMaster ? (byte)0 : (byte)1;
            // The device byte derived from the location argument travels as an explicit parameter,
            // in addition to the __DeviceIndex that CreateCommandPacket adds. In disk-to-disk copy
            // mode, rawData is an empty array.
            var commandPacket = CreateCommandPacket("9", false, rawData, device, (long)LBA, (int)LBCount, bytesPerLB);
            __LastWrittingCommand = commandPacket;
            // A fresh serializer per call. The reply is decoded by the write-specific parser and
            // must hold exactly two parameters: the result, cast straight to SCSIResult, and the
            // byte count.
            var serializer = new QuickCommandSerializer();
            byte[] commandBytes = serializer.TransformToBytes(commandPacket);
            byte[] responcePacketBytes = Router.SendQuickCommand(commandBytes);
            CommandPacket packet = serializer.TransformBytesToScsiWriteCommand(responcePacketBytes);
            if (packet.Parameters.Length != 2)
            {
                throw new CommunicationException("WriteSectors: wrong response");
            }
            var result = (SCSIResult)packet.Parameters[0];
            // Records the outcome before returning, so IsLastScsiOperationFailed reflects this
            // write.
            RememberLastOperationResult(result);
            bytesWritten = JavaTypeConverter.ToUInt(packet.Parameters[1]);
            return result;
        }

        /// <summary>
        /// Sends only the boolean flag; the reply is not inspected.
        /// </summary>
        public void CalculateChecksumAfterNextReadError(bool calculateChecksum)
        {
            var packet = this.CreateCommandPacket("CCANR", false, calculateChecksum);
            this.Router.Send(packet);
        }

        /// <summary>
        /// Delegates to the handler given to SetLargeDataHandler and returns whatever it produces.
        /// </summary>
        public SCSIResultWithData ReadSectorsLocally(long LBA, int LBCount)
        {
            if (__LargeDataHandler == null)
            {
                throw new InvalidOperationException("ReadSectorsLocally: __LargeDataHandler == null");
            }
            return __LargeDataHandler.GetReadResult(LBA, LBCount);
        }

        /// <summary>
        /// Does nothing when no handler has been set.
        /// </summary>
        public void StopReadLocally()
        {
            if (__LargeDataHandler != null)
                __LargeDataHandler.StopReading();
        }

        public SCSIResultWithData ReadSectorsLocally(long LBA, int LBCount, Segment buffer)
        {
            var result = ReadSectorsLocally(LBA, LBCount);
            if (result == null) return null; // Stop was called

            // Reached only for a non-null result. Stores the time, truncated to int, and the
            // status, then copies the data into the caller's segment.
            __LastReadingTime = (int) result.Time;
            __LastReadingStatus = result.Status;
            Helper.CopyBytesToSegment(result.Data, buffer, -1);
            // Only when exactly 4096 sectors were requested is the data array handed back to
            // ByteArrayPool, and only after the copy into the buffer. Arrays for other counts are
            // not returned to the pool here.
            if (4096 == LBCount)
                ByteArrayPool.Instance.Free(result.Data);

              return result;
        }


        /// <summary>
        /// The interface overload ignores disk, LUN and Control, and always asks for recovery on
        /// timeout by passing true.
        /// </summary>
        public SCSIResult ReadSectorsTimeout(ATADisk disk, int TimeOut, byte LUN, ATADeviceLocation Location, ulong LBA
            , ushort LBCount, byte Control, Segment Buffer, uint BytesPerLB, IOMode Mode, out uint bytesCount)
        {
            return this.ReadSectorsTimeout(TimeOut, Location, LBA, LBCount, Buffer, BytesPerLB, Mode, true, out bytesCount);
        }

        public SCSIResult ReadSectorsTimeout(int timeOut, ATADeviceLocation location, ulong LBA, ushort LBCount
            , Segment buffer, uint bytesPerLB, IOMode Mode, bool runRecoveryIfTimeout, out uint bytesCount)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            // Here the device byte comes from the location argument, not from the disk's own
            // Location.
            var deviceIndex = (byte) (location == ATADeviceLocation.dlMaster ? 0 : 1);
            var runRecoveryByte = (byte) (runRecoveryIfTimeout ? 1 : 0);
            // BUFFER_MODE is sent as 0 and any other IOMode as 1.
            var readMode = (byte) (Mode == IOMode.BUFFER_MODE ? 0 : 1);
            var commandPacket = CreateCommandPacket(
                "2", false, deviceIndex, (long)LBA, (int)LBCount, bytesPerLB, readMode, timeOut, runRecoveryByte);

            var serializer = new QuickCommandSerializer();
            byte[] commandBytes = serializer.TransformToBytes(commandPacket);
            byte[] responcePacketBytes = null;
            try
            {
                responcePacketBytes = Router.SendQuickCommand(commandBytes);
            }
            catch(Exception ex)
            {
                // Logs the command name and the message, then rethrows with throw; so the caller
                // gets the original exception and stack trace.
                Log.WriteLine("DSEthernetDisk", LogSeverity.Error, commandPacket.CommandName);
                Log.WriteLine("DSEthernetDisk", LogSeverity.Error, ex.Message);
                throw;
            }

            // The reply must hold six parameters: result byte, byte count, time as a long, two
            // status bytes and the data array.
            var packet = serializer.TransformBytesToScsiReadCommand(responcePacketBytes);
            if (packet.Parameters.Length != 6)
            {
                throw new CommunicationException("ReadSectorsTimeout: wrong response");
            }
            // The result byte is used as an index into ATADevicesConstants.SCSI_RESULTS, not cast
            // directly as in WriteSectors.
            var result = ATADevicesConstants.SCSI_RESULTS[(byte)packet.Parameters[0]];
            RememberLastOperationResult(result);
            bytesCount = JavaTypeConverter.ToUInt(packet.Parameters[1]);
            // Unboxed as long first, then narrowed to int; a direct int cast of the boxed long
            // would throw InvalidCastException.
            __LastReadingTime = (int)(long)packet.Parameters[2];
            __LastReadingStatus = new ATAStatus((byte)packet.Parameters[3], (byte)packet.Parameters[4]);
            var data = (byte[])packet.Parameters[5];
            // The data is copied into the buffer whatever the result was.
            Helper.CopyBytesToSegment(data, buffer, -1);

            // A disabled-device result is logged at Information level and still returned unchanged
            // to the caller.
            if (result == SCSIResult.scsiLinuxDeviceDisabled)
                Log.WriteLine("DSEthernetDisk", LogSeverity.Information, "SCSIResult.scsiLinuxDeviceDisabled, Status=Ready");
            return result;
        }

        public SCSIResult VerifySectors(ATADisk disk, byte LUN, ATADeviceLocation location, ulong LBA
            , ushort LBCount, byte control)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            // Packs location, LBA as long and the count narrowed to short.
            var commandPacket = CreateCommandPacket("SVC", false, location, (long)LBA, (short)LBCount);
            var serializer = new QuickCommandSerializer();
            byte[] commandBytes = serializer.TransformToBytes(commandPacket);
            byte[] responcePacketBytes = Router.SendQuickCommand(commandBytes);
            CommandPacket packet = serializer.TransformBytesToVerifyCommand(responcePacketBytes);
            if (packet.Parameters.Length != 2)
            {
                throw new CommunicationException("VerifySectors: wrong response");
            }
            // The reply holds an ATAResult and a time. The result goes through
            // ConvertToSCSIResult, so ataRDYTimeout becomes scsiTimeout. Unlike reads and writes,
            // it is not passed to RememberLastOperationResult.
            var ataResult = (ATAResult )packet.Parameters[0];
            var result = ATADevicesHelper.ConvertToSCSIResult(ataResult);
            __LastVerificationTime = (int)packet.Parameters[1];
            return result;
        }

        public void UnregisterFromOS()
        {
            var commandPacket = CreateCommandPacket("UFO");
            Router.Send(commandPacket);  
        }

        public bool IsRegisteredInOS()
        {
            var commandPacket = CreateCommandPacket("IIO");
            var response = Router.Send(commandPacket);
            // The reply must contain exactly one parameter, unboxed as bool.
            if (response.Parameters.Length != 1)
            {
                throw new CommunicationException("IsRegisteredInOS: wrong response");
            }
            var result = (bool)response.Parameters[0];
            return result;
        }

        /// <summary>
        /// Sent without waiting for an answer, so true is returned whenever sending does not throw.
        /// </summary>
        public bool PlanReadingInCache(bool runImmediately, ulong LBA, ushort LBCount, byte control
            , uint bytesPerLB, IOMode mode, int timeout, bool runRecoveryIfTimeout)
        {

            var runNowByte = (byte) (runImmediately ? 1 : 0);
            var runRecoveryByte = (byte)(runRecoveryIfTimeout ? 1 : 0);
            // Unlike ReadSectorsTimeout, the device byte comes from the disk's own Location
            // property.
            var deviceIndex = (byte)(Location == ATADeviceLocation.dlMaster ? 0 : 1);
            var readMode = (byte)(mode == IOMode.BUFFER_MODE ? 0 : 1);
            var commandPacket = CreateCommandPacket("SPRIC", false
                , runNowByte, deviceIndex, (long)LBA, (int)LBCount, bytesPerLB, readMode, timeout, runRecoveryByte);

            // The shared serializer is Reset before each packet, as FlushDiskToDiskCopyModeState
            // does with its own.
            __PlanReadInCacheSerializer.Reset();
            byte[] commandBytes = __PlanReadInCacheSerializer.TransformToBytes(commandPacket);
            Router.SendQuickCommandWithoutAnswer(commandBytes);
            return true;
        }

        /// <summary>
        /// Same as the three-argument overload with checksum calculation off and HashType.NONE.
        /// </summary>
        public void InitializeDiskToDiskCopyMode(string unreadableSectorsPattern)
        {
            var packet = CreateCommandPacket("SIDTD", false, unreadableSectorsPattern, false, HashType.NONE);
            Router.Send(packet);
            // The local flag is set only after Send returns, so if Send throws, the flag keeps its
            // previous value.
            __DiskToDiskCopyModeEnabled = true;
        }

        public void InitializeDiskToDiskCopyMode(string unreadableSectorsPattern, bool calculateChecksum, HashType hashType)
        {
            var packet = CreateCommandPacket("SIDTD", false, unreadableSectorsPattern, calculateChecksum, hashType);
            Router.Send(packet);
            __DiskToDiskCopyModeEnabled = true;
        }

        public byte[] SetStandardMode()
        {
            var commandPacket = CreateCommandPacket("SSDTD");
            CommandPacket packet = Router.Send(commandPacket);
            if (packet.Parameters.Length != 1)
            {
                throw new CommunicationException("StopDiskToDiskCopyMode: wrong response");
            }
            var result = (byte[])packet.Parameters[0];
            // Cleared only after the reply has passed the count check; a malformed reply throws
            // and leaves copy mode flagged on.
            __DiskToDiskCopyModeEnabled = false;
            return result;
        }

        public void ChangeDiskMode(ATADiskMode mode)
        {
            var commandPacket = CreateCommandPacket("CDTDCM", false, mode);
            var packet = Router.Send(commandPacket);
            if (packet.Parameters.Length != 0)
            {
                throw new CommunicationException("ChangeDiskToDiskCopyMode: wrong response");
            }
            // Only ImagingSourceToTarget turns the local copy flag on; every other mode turns it
            // off. The flag changes only after a reply with no parameters.
            __DiskToDiskCopyModeEnabled = mode == ATADiskMode.ImagingSourceToTarget;
        }

        public void ChangeDiskToDiskCopyUnreadablePattern(string unreadablePattern)
        {
            // A null pattern throws before anything is sent; the reply must carry no parameters.
            if(unreadablePattern == null)
                throw new ArgumentNullException("unreadablePattern");
            var commandPacket = CreateCommandPacket("CDTDCUP", false, unreadablePattern);
            var packet = Router.Send(commandPacket);
            if (packet.Parameters.Length != 0)
            {
                throw new CommunicationException("ChangeDiskToDiskCopyUnreadablePattern: wrong response");
            }
        }

        /// <summary>
        /// Returns the single byte-array parameter of the reply as is.
        /// </summary>
        public byte[] GetChecksumCalculationState()
        {
            var commandPacket = CreateCommandPacket("SGCCS");
            var packet = Router.Send(commandPacket);
            if (packet.Parameters.Length != 1)
            {
                throw new CommunicationException("GetChecksumCalculationState: wrong response");
            }
            var result = (byte[])packet.Parameters[0];
            return result;
        }

        /// <summary>
        /// Sends the given bytes as the only parameter; the reply is not inspected.
        /// </summary>
        public void UpdateChecksumCalculationState(byte[] checksumBytes)
        {
            var commandPacket = CreateCommandPacket("SUCCS", false, checksumBytes);   
            Router.Send(commandPacket);
        }

        /// <summary>
        /// Возвращает информацию о цикле записи
        /// </summary>
        /// <param name="writingResults"></param>
        /// <returns></returns>
        public bool FlushDiskToDiskCopyModeState(out SCSIWritingResult[] writingResults)
        {
            // Uses the dedicated serializer and its own parser. The reply carries five parameters:
            // a finished flag and four parallel arrays.
            var commandPacket = CreateCommandPacket("SFDTD");
            __FlushDiskToDiskCopyStateSerializer.Reset();
            byte[] commandBytes = __FlushDiskToDiskCopyStateSerializer.TransformToBytes(commandPacket);
            byte[] responcePacketBytes = null;
            try
            {
                responcePacketBytes = Router.SendQuickCommand(commandBytes);
            }
            catch(Exception ex)
            {
                Log.WriteLine("DSEthernetDisk", LogSeverity.Error, commandPacket.CommandName);
                Log.WriteLine("DSEthernetDisk", LogSeverity.Error, ex.Message);
                throw;
            }

            var packet = __FlushDiskToDiskCopyStateSerializer.TransformToFlushDiskToDiskCopyModeStateCommand(responcePacketBytes);
            if (packet.Parameters.Length != 5)
            {
                throw new CommunicationException("FlushDiskToDiskCopyModeState: wrong response");
            }
            var writingFinished = (bool)packet.Parameters[0];
            var results = (object[])packet.Parameters[1];
            var bytesWritten = (uint[])packet.Parameters[2];
            var writingLbas = (long[])packet.Parameters[3];
            var finishDateTimes = (uint[])packet.Parameters[4];
            var list = new List<SCSIWritingResult>(results.Length);
            // Builds one SCSIWritingResult per entry of results, reading bytesWritten, writingLbas
            // and finishDateTimes at the same index. Each result byte goes through SCSI_RESULTS.
            // An empty results array yields an empty output.
            for (var i = 0; i < results.Length; ++i)
            {
                var result      = ATADevicesConstants.SCSI_RESULTS[(byte) results[i]];
                var writtenData = new SCSIWritingResult(writingLbas[i], finishDateTimes[i], result, bytesWritten[i]);
                list.Add(writtenData);
            }
            writingResults = list.ToArray();
            // The bool returned is the reply's first parameter, independent of how many results
            // came back.
            return writingFinished;
        }

  

        /// <summary>
        /// Write sector's contents with pattern
        /// </summary>
        /// <returns>write block size in bytes of the written</returns>
        public SCSIWritingResult EraseWithPattern(ulong sector, uint count, FillType type, string pattern)
        {
            // A pattern is mandatory only when type is the zero value of FillType. For any other
            // type, a null pattern is sent as an empty string.
            if (type == default(FillType))
            {
                if (string.IsNullOrEmpty(pattern))
                {
                    throw new ArgumentException("pattern is null or empty");
                }
            }
            if(pattern == null)
            {
                pattern = "";
            }
            var deviceIndex    = (byte)(Location == ATADeviceLocation.dlMaster ? 0 : 1);

            // Sends the start sector and count with base.SectorSize, the fill type as a byte and
            // the pattern.
            var commandPacket  = CreateCommandPacket("SEWP", false, deviceIndex, sector, count, base.SectorSize, (byte)type, pattern);
            var serializer     = new QuickCommandSerializer();
            var commandBytes   = serializer.TransformToBytes(commandPacket);
            var responsePacketBytes = Router.SendQuickCommand(commandBytes);

            var packet = serializer.TransformBytesToEraseWithPatternCommand(responsePacketBytes);
            if (packet.Parameters.Length != 2)
            {
                throw new CommunicationException("WriteSectors: wrong response");
            }
            var resultValue    = (byte)packet.Parameters[0];
            var resultValues   = Enum.GetValues(typeof (SCSIResult));
            // The byte is a position in the array from Enum.GetValues, which is ordered by the
            // enum's underlying values; it is not a cast of the value itself.
            var result         = (SCSIResult) resultValues.GetValue(resultValue);
            RememberLastOperationResult(result);
            var bytesWritten   = JavaTypeConverter.ToUInt(packet.Parameters[1]);
            // Success needs scsiOk and exactly count × SectorSize bytes. With count 8 and 512-byte
            // sectors, that is 4096 bytes. Anything else throws DiskException after the failure
            // flag has already been recorded.
            if (result != SCSIResult.scsiOk || bytesWritten != count * base.SectorSize)
            {
                throw new DiskException(string.Format("Sector {0:N0} write error", sector));
            }
            return new SCSIWritingResult((long)sector, count, result, bytesWritten);
        }

        #endregion

        #region IFreezedDetector Members

        public void MediaScanStart(long startLBA, long endLBA, MediaScanType type, int timeout = 10000)
        {
            // timeout is 10000 unless given; the reply is ignored.
            var packet = CreateCommandPacket("MS_START", false, startLBA, endLBA, type, timeout);
            Router.Send(packet);
        }

        public void MediaScanEnd()
        {
            CommandPacket commandPacket = CreateCommandPacket("MS_END");
            Router.Send(commandPacket);
        }

        /// <summary>
        /// Read LBA with no data trasfer
        /// </summary>
        public ATAResult MediaScanRead(Int64 LBA)
        {
            // The reply holds an ATAResult and a time. The time is stored in LastVerificationTime,
            // and the ATA result is returned without conversion or failure tracking.
            var commandPacket = CreateCommandPacket("MS_R", false, LBA);
            var serializer = new QuickCommandSerializer();
            byte[] commandBytes = serializer.TransformToBytes(commandPacket);
            byte[] responcePacketBytes = Router.SendQuickCommand(commandBytes);
            CommandPacket packet = serializer.TransformBytesToProcessATACommand(responcePacketBytes, false);
            if (packet.Parameters.Length != 2)
            {
                throw new CommunicationException("MediaScanRead: wrong response");
            }
            var ataResult = (ATAResult)packet.Parameters[0];
            __LastVerificationTime = (int)packet.Parameters[1];
            return ataResult;
        }

        /// <summary>
        /// Return results of scanning
        /// </summary>
        /// <returns></returns>
        public ATAResultWithData[] MediaScanFlushResults()
        {
            var commandPacket = CreateCommandPacket("MS_FR");
            var serializer = new QuickCommandSerializer();
            byte[] commandBytes = serializer.TransformToBytes(commandPacket);
            byte[] responcePacketBytes = Router.SendQuickCommand(commandBytes);
            CommandPacket packet = serializer.TransformBytesToMediaScanFlushResultsCommand(responcePacketBytes);
            if (packet.Parameters.Length != 3)
            {
                throw new CommunicationException("MediaScanFlushResults: wrong response");
            }
            // Three parallel arrays: results, LBAs and times, all read at the index of results.
            var results = (object[])packet.Parameters[0];
            var LBAs = (long[])packet.Parameters[1];
            var times = (int[])packet.Parameters[2];
            var list = new List<ATAResultWithData>();
            for (var i = 0; i < results.Length; ++i)
            {
                var scanResult = new ATAResultWithData((ATAResult)results[i], LBAs[i], times[i]);
                list.Add(scanResult);
            }

            // Sorted ascending by LBA whatever order the reply used. List.Sort is not stable, so
            // entries with equal LBA may appear in any order.
            list.Sort(delegate(ATAResultWithData first, ATAResultWithData second)
            {
                if (first.LBA < second.LBA) return -1;
                if (first.LBA > second.LBA) return 1;
                return 0;
            });

            return list.ToArray();
        }

        #endregion


        #region IRegisterableInOs Members

        /// <summary>
        /// Unregisters only when currently registered, then registers with the single retry of
        /// RegisterEthernetDiskAsScsi.
        /// </summary>
        public bool ReRegister()
        {
            if (IsRegisteredInOS())
            {
                UnregisterFromOS();
            }
            var result = RegisterEthernetDiskAsScsi();
            return result;
        }

        /// <summary>
        /// Sends registration and waits up to about 15 s. If still unregistered, it sends once more
        /// and waits again, so the worst case is two commands and about 30 s.
        /// </summary>
        public bool RegisterEthernetDiskAsScsi()
        {
            RegisterInOS();
            var result = WaitForScsiRegistration();
            if (!result)
            {
                RegisterInOS();
                result = WaitForScsiRegistration();
            }
            return result;
        }
        #endregion


        #region Запросы, проекса ожидания в server.dll

        /// <summary>
        /// Проверяет, заполнен ли сектор паттерном
        /// Возвращает LBA сектора, не содержащего паттерн или -1, если все секторы удовлетворяют условию
        /// </summary>
        public long CompareBlockWithPattern(long startLBA, long sectorCount, string pattern)
        {
            if (pattern == null)
            {
                pattern = "";
            }
            // The sector size is narrowed to int and a null pattern is sent as an empty string.
            var commandPacket = CreateCommandPacket("CBWP", false, startLBA, sectorCount, (int)this.SectorSize, pattern);
            var serializer = new QuickCommandSerializer();
            byte[] commandBytes = serializer.TransformToBytes(commandPacket);
            byte[] responcePacketBytes = Router.SendQuickCommand(commandBytes);
            CommandPacket packet = serializer.TransformToCompareBlockWithPatternCommand(responcePacketBytes);
            if (packet.Parameters.Length != 1)
            {
                throw new CommunicationException("CompareBlockWithPattern: wrong response");
            }
            var result = (long)packet.Parameters[0];
            return result;
        }

        /// <summary>
        /// Показывает, прошла ли последняя операция с диском неудачно
        /// </summary>
        /// <param name="value"></param>
        public void SetLastOperationFailed(bool value)
        {
            // Lets callers set or clear the failure flag directly, overriding the last recorded
            // result.
            __IsLastScsiOperationFailed = value;
        }

        /// <summary>
        /// Start filling at server
        /// </summary>
        public void StartErasingAtServer(long startLBA, long endLBA, FillType fillType, string pattern)
        {
            // Only sends the range, fill type and pattern; the reply is ignored, as for STOP_FE
            // below.
            var commandPacket = CreateCommandPacket("START_FE", false, startLBA, endLBA, fillType, pattern);
            Router.Send(commandPacket);
        }

        /// <summary>
        /// Stop filling at server
        /// </summary>
        public void StopErasingAtServer()
        {
            var commandPacket = CreateCommandPacket("STOP_FE");
            Router.Send(commandPacket);
        }

        /// <summary>
        /// Return results of erasing
        /// </summary>
        /// <returns></returns>
        public SCSIWritingResult[] FlushServerErasingResults()
        {
            var commandPacket = CreateCommandPacket("F_FE_R");
            var serializer = new QuickCommandSerializer();
            byte[] commandBytes = serializer.TransformToBytes(commandPacket);
            byte[] responcePacketBytes = Router.SendQuickCommand(commandBytes);
            // Reuses the media-scan flush parser, so the reply has the same three-array layout.
            // Here the third array is read as finish times.
            CommandPacket packet = serializer.TransformBytesToMediaScanFlushResultsCommand(responcePacketBytes);
            if (packet.Parameters.Length != 3)
            {
                throw new CommunicationException("FlushServerErasingResults: wrong response");
            }
            var results = (object[])packet.Parameters[0];
            var LBAs = (long[])packet.Parameters[1];
            var finishDateTimes = (int[])packet.Parameters[2];
            var list = new List<SCSIWritingResult>();
            for (var i = 0; i < results.Length; ++i)
            {
                var writingResult = new SCSIWritingResult(LBAs[i], finishDateTimes[i], (SCSIResult)results[i]);
                list.Add(writingResult);
                // Called per entry in reply order, before sorting, so the failure flag ends up
                // reflecting the last entry received. An empty reply leaves it unchanged.
                RememberLastOperationResult(writingResult.Result);
            }

            // Sorted ascending by LBA; equal LBAs may come out in any order.
            list.Sort(delegate(SCSIWritingResult first, SCSIWritingResult second)
            {
                if (first.LBA < second.LBA) return -1;
                if (first.LBA > second.LBA) return 1;
                return 0;
            });

            return list.ToArray();
        }

        public void EnableSignatureFinder(byte[] signatures)
        {
            if(signatures == null)
                throw new ArgumentNullException("signatures");
            // A null array throws before anything is sent; the reply is ignored.
            var commandPacket = CreateCommandPacket("E_SF", false, signatures);
            Router.Send(commandPacket);
        }
        public void DisableSignatureFinder()
        {
            var commandPacket = CreateCommandPacket("D_SF");
            Router.Send(commandPacket);
        }

        public Dictionary<long, int> FlushSignatureFinderResults()
        {
            var commandPacket   = CreateCommandPacket("F_SF_R");
            var serializer      = new QuickCommandSerializer();
            var commandBytes    = serializer.TransformToBytes(commandPacket);
            var responseBytes   = Router.SendQuickCommand(commandBytes);
            var packet          = serializer.TransformToFlushSignatureFinderResultsCommand(responseBytes);
            if (packet.Parameters.Length != 1)
            {
                throw new CommunicationException("FlushSignatureFinderResults: wrong response");
            }
            // The single reply parameter is unboxed straight to Dictionary<long, int>; any other
            // type throws InvalidCastException.
            var result = (Dictionary<long, int>)packet.Parameters[0];
            return result;
        }

        #endregion
    }
}
