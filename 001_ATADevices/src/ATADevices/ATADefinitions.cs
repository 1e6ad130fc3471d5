/*
 * Shared definitions for the device layer. Enums name the outcomes of ATA, SCSI, BOT and
 * read/write operations, the device and GPIO states, and the GPIO command and feature numbers.
 * Sequential structs with Pack = 1 mirror fixed byte layouts: GPIO frames, firmware stamps, SCSI
 * replies, SCT sectors and USB descriptors. Pack = 1 removes padding, so each field's offset is
 * its byte position in that layout and the struct can be marshaled straight from or to a raw
 * buffer. Two interfaces describe the GPIO driver and the SCSI command set, and two delegates type
 * the read/write routine and the post-reset callback.
 */
namespace ATADevices {
    /// <summary>
    /// Position of a device on a shared channel, passed to channel calls such as IdentifyDevice and
    /// ReadStatus.
    /// </summary>
    public enum ATADeviceLocation : int {
        dlMaster = 0,
        dlSlave = 1,
    }

    public enum ATADiskMode : int {
        Standard = 0,
        ImagingSourceToHost = 1,
        ImagingSourceToTarget = 2,
    }

    /// <summary>
    /// Result of ATAChannel.IdentifyDevice; ATAInvalidChannel always answers idsNotDetected.
    /// </summary>
    public enum ATAIdentifyStatus : int {
        idsNotDetected = 0,
        idsDiskDetected = 1,
        idsCDROMDetected = 2,
        idsTimeoutOrAbort = 3,
    }

    /// <summary>
    /// lbamUnknown is zero, so a field of this type that was never assigned reads as unknown rather
    /// than as a mode.
    /// </summary>
    public enum ATALBAMode : int {
        lbamUnknown = 0,
        lbam28 = 1,
        lbam48 = 2,
    }

    public delegate void AfterMSCResetDelegate(ATADevices.MSCBOTDevice sender, ATADevices.ATAChannel channel, object param);

    public enum BotCommandResult : int {
        bcOk = 0,
        bcError = 1,
        bcTimeout = 2,
        bcAborted = 3,
    }

    /// <summary>
    /// Direction of the data phase given to ATAChannel.ProcessATACommand; ddNone is for commands
    /// with no data transfer.
    /// </summary>
    public enum DataDirection : int {
        ddIn = 0,
        ddOut = 1,
        ddNone = 2,
    }

    /// <summary>
    /// GPIODeviceState maps each of these values to the LEDs and plays a sound when dsInProgress
    /// changes to dsIdle or dsCancelled.
    /// </summary>
    public enum DeviceState : int {
        dsIdle = 0,
        dsWorking = 1,
        dsInProgress = 2,
        dsInPause = 3,
        dsSuccess = 4,
        dsCancelled = 5,
        dsError = 6,
    }

    public enum DriveMateGPIOArst : int {
        arOff = 0,
        arTM = 1,
        arATA = 2,
        arWrong = 3,
    }

    /// <summary>
    /// Command frame passed by ref to IGPIODriver.ExecuteCommand: 2 + 2 + 1 + 11 = 16 bytes with no
    /// padding. The eleven VarData fields are separate bytes rather than an array, so the struct
    /// has no array to allocate.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct DriveMateGPIOCommand {
        public ushort Signature;
        public ushort Tag;
        public byte Command;
        public byte VarData0;
        public byte VarData1;
        public byte VarData2;
        public byte VarData3;
        public byte VarData4;
        public byte VarData5;
        public byte VarData6;
        public byte VarData7;
        public byte VarData8;
        public byte VarData9;
        public byte VarData10;
    }

    /// <summary>
    /// The last three names are aliases that share a value with gcReset, gcFlashWr and gcFlashRd,
    /// so they send the same command byte. Enum.ToString on such a value may return either name.
    /// </summary>
    public enum DriveMateGPIOCommands : int {
        gcNOP = 0,
        gcInquiry = 1,
        gcReset = 2,
        gcGetFeature = 3,
        gcSetFeature = 4,
        gcMeasure = 5,
        gсBeep = 6,
        gcFlashWr = 7,
        gcFlashRd = 8,
        gcReadMeasureBuffer = 9,
        gcMeasureStart = 10,
        gcInitialize = gcReset,
        gcUploadFirmware = gcFlashWr,
        gcReadFirmware = gcFlashRd,
    }

    public enum DriveMateGPIOFeatures : int {
        fPwr = 0,
        fBrst = 1,
        fLED = 2,
        fBuzz = 3,
        fBtn = 4,
        fADC = 5,
        fWrprot = 6,
        fDASP = 7,
        fSATA = 8,
        fPwr2 = 9,
        fBrst2 = 10,
        fLED2 = 11,
        fDASP2 = 12,
        fSATA2 = 13,
        fUnitRdy = 14,
    }

    public enum DriveMateGPIOLeds : int {
        Led1 = 0,
        Led2 = 1,
        Led3 = 2,
    }

    /// <summary>
    /// Reply frame matching the command frame's 16 bytes, with Status in place of Command. VarData
    /// must hold exactly 11 bytes when the struct is marshaled to unmanaged memory, because
    /// SizeConst fixes the array length.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct DriveMateGPIOReply {
        public ushort Signature;
        public ushort Tag;
        public byte Status;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 11)]
        public byte[] VarData;
    }

    public enum DriveMateGPIOState : int {
        Normal = 0,
        Measure = 1,
    }

    public enum DriveMateGPIOStatus : int {
        gsOK = 0,
        gsBusy = 1,
        gsFail = 2,
        gsBadParam = 3,
        gsBadCmd = 4,
    }

    public enum FillType : int {
        Pattern = 0,
        LBANumber = 1,
        SecurityErase = 2,
        NIST = 3,
        DoD = 4,
    }

    /// <summary>
    /// Packed 16-byte stamp: 2 bytes of version, 4 of build and 2 of size, then one byte each for
    /// year, month, day, hour, minute and second, a reserved byte and a checksum byte.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct FirmwareStamp {
        public ushort Version;
        public uint Build;
        public ushort Size;
        public byte Year;
        public byte Month;
        public byte Day;
        public byte Hour;
        public byte Min;
        public byte Sec;
        public byte Reserved;
        public byte Checksum;
    }

    /// <summary>
    /// ir0 to ir7 and irAlt = 8 give nine slots, which is why ATARegisters and ATARegisters16 size
    /// their arrays at 9. ATARegisters also uses each value as a bit position in RegMask.
    /// </summary>
    public enum IDERegister : int {
        ir0 = 0,
        ir1 = 1,
        ir2 = 2,
        ir3 = 3,
        ir4 = 4,
        ir5 = 5,
        ir6 = 6,
        ir7 = 7,
        irAlt = 8,
    }
    /// <summary>
    /// Commands go out either as a whole DriveMateGPIOCommand frame or through ExecuteCommand4,
    /// which takes a command and five parameter bytes. Both return a DriveMateGPIOStatus and fill
    /// Reply. Measurement samples are read separately through ReadMeasure into a Common.Segment.
    /// </summary>
    public interface IGPIODriver : System.IDisposable {
        event System.EventHandler<GPIOEvents> EventsUpdated;
        void FlushBuffers(bool FlushTransmit, bool FlushReceive);
        uint ReadMeasure(uint ByteCount, Common.Segment Destination, uint ReadTimeout, ref uint BytesReturned);
        void SendStartMeasure(bool DebugMode);
        void SendStopMeasure();
        ATADevices.DriveMateGPIOStatus ExecuteCommand(ref ATADevices.DriveMateGPIOCommand cmd, ref byte[] Reply);
        ATADevices.DriveMateGPIOStatus ExecuteCommand4(ATADevices.DriveMateGPIOCommands Command, byte VarData0, byte VarData1, byte VarData2, byte VarData3, byte VarData4, ref byte[] Reply);
        object MeasureStateLockObject { get; }
        uint ReadTimeout { get; set; }
        uint WriteTimeout { get; set; }
        ATADevices.DriveMateGPIOState State { get; }
        DriveMateGPIO WellaLinGPIO { get; set; }
        int MissedMeasureSamples { get; }
    }

    public enum IOMode : int {
        DMA = 0,
        PIO = 1,
        BUFFER_MODE = 2,
        IORead = 3,
        IOWrite = 4,
    }

    /// <summary>
    /// SCSI command set issued over an ATAChannel. Results come back as SCSIResult with byte counts
    /// in out parameters. LBCount is a ushort, so a single read, write or verify call covers at
    /// most 65535 blocks.
    /// </summary>
    internal interface ISCSI {
        ATADevices.SCSI_BaseInquiryResult Inquiry(ATADevices.ATAChannel channel, byte LUN, ATADevices.ATADeviceLocation location, byte pageCode, ushort allocationLength, byte control);
        void ReadCapacity(ATADevices.ATAChannel channel, byte LUN, ATADevices.ATADeviceLocation Location, byte Control, ulong LBA, out uint BlockSize, out uint BlockCount);
        ATADevices.SCSIResult WriteSectors(ATADevices.ATADisk disk, byte LUN, ATADevices.ATADeviceLocation Location, ulong LBA, ushort LBCount, byte Control, Common.Segment Buffer, uint BytesPerLB, ATADevices.IOMode Mode, out uint BytesWritten);
        ATADevices.SCSIResult ReadSectorsTimeout(ATADevices.ATADisk disk, int TimeOut, byte LUN, ATADevices.ATADeviceLocation Location, ulong LBA, ushort LBCount, byte Control, Common.Segment Buffer, uint BytesPerLB, ATADevices.IOMode Mode, out uint bytesCount);
        ATADevices.SCSIResult VerifySectors(ATADevices.ATADisk disk, byte LUN, ATADevices.ATADeviceLocation Location, ulong LBA, ushort LBCount, byte Control);
    }

    public enum MediaScanType : int {
        Linear = 0,
        Backward = 1,
        Fast = 2,
    }

    public enum PortCommutation : int {
        SATA = 0,
        IDE = 1,
        None = 2,
    }

    internal delegate ATADevices.ATAResult ReadWriteDelegate(ATADevices.ATADisk disk, ulong lba, uint sectorCount, Common.Segment buffer, uint timeoutMs);

    public enum ReadWriteResult : int {
        OK = 0,
        Timeout = 1,
        Aborted = 2,
        Error = 3,
        ErrorSourcePowerOff = 4,
        ErrorTargetPowerOff = 5,
        ErrorLinuxDeviceDisabled = 6,
        Postponed = 7,  // indicates the command to be postponed
    }

    /// <summary>
    /// The values run 0 to 7 without gaps. ATADevicesConstants.SCSI_RESULTS therefore holds each
    /// value at the index equal to its number, and DSEthernetSourceReadingHandler converts a
    /// received byte through that array. Renumbering or adding a gap changes that mapping, and a
    /// received code above 7 throws IndexOutOfRangeException.
    /// </summary>
    public enum SCSIResult : int {
        scsiOk = 0,
        scsiError = 1,
        scsiTimeout = 2,
        scsiLinuxDeviceDisabled = 3,
        scsiAborted = 4,
        sourcePowerOff = 5,
        targetPowerOff = 6,
        Postponed = 7,
    }

    /// <summary>
    /// Standard INQUIRY data layout: eight header bytes, then the vendor field at byte 8 (8 chars),
    /// the product field at byte 16 (16 chars) and the revision field at byte 32 (4 chars).
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct SCSI_BaseInquiryResult {
        public byte Byte0;
        public byte Byte1;
        public byte Version;
        public byte Byte3;
        public byte AddLength;
        public byte Byte5;
        public byte Byte6;
        public byte Byte7;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 8)]
        public char[] VendorIdentification;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 16)]
        public char[] ProductIdentification;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public char[] ProductRevisionLevel;
    }

    /// <summary>
    /// Eight-byte READ CAPACITY reply. SCSI sends multi-byte fields most significant byte first, so
    /// on a little-endian host these values need a byte swap before use.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct SCSI_ReadCapacityResult {
        public uint beLBA;
        public uint beBlockSizeInBytes;
    }

    /// <summary>
    /// Values for the ActionCode field of SCTKeySector and SCTLongSectorAccessKeySector.
    /// </summary>
    public static class SCTActionCodes {
        public const int LONG_SECTORS = 1;
        public const int LBA_SEGMENTS_ACCESS = 2;
        public const int ERROR_RECOVERY_CONTROL = 3;
        public const int FEATURE_CONTROL = 4;
        public const int SCT_DATA_TABLES = 5;
    }

    /// <summary>
    /// Fills exactly one 512-byte sector: 2 + 2 + 254 × 2.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct SCTKeySector {
        public ushort ActionCode;
        public ushort FunctionCode;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 254)]
        public ushort[] Data;
    }

    /// <summary>
    /// Also 512 bytes: 2 + 2 + 8 + 250 × 2. The 8-byte LBA takes the place of four ushorts of Data.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct SCTLongSectorAccessKeySector {
        public ushort ActionCode;
        public ushort FunctionCode;
        public ulong LBA;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 250)]
        public ushort[] Data;
    }

    /// <summary>
    /// Packed to 512 bytes. The offsets follow from the field sizes: LBA at 40, HDATemp at 200,
    /// LifeMaxTemp at 202 and the vendor-specific area at 480.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct SCTStatusSector {
        public ushort FormatVersion;
        public ushort SCTVersion;
        public ushort SCTSpec;
        public int StatusFlags;
        public byte DriveState;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Reserved_11_13;
        public ushort ExtendedCodeStatus;
        public ushort ActionCode;
        public ushort FunctionCode;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] Reserved_20_39;
        public long LBA;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 152)]
        public byte[] Reserved_48_199;
        public byte HDATemp;
        public byte Reserved_201;
        public byte LifeMaxTemp;
        public byte Reserved_203;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 276)]
        public byte[] Reserved_205_479;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] VendorSpecific_480;
    }


    /// <summary>
    /// The standard USB descriptor layouts below are 9 (configuration), 18 (device), 7 (endpoint)
    /// and 9 (interface) bytes. Pack = 1 is needed because their ushort fields sit at odd or
    /// unaligned offsets.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct USB_CONFIGURATION_DESCRIPTOR {
        public byte bLength;
        public byte bDescriptorType;
        public ushort wTotalLength;
        public byte bNumInterfaces;
        public byte bConfigurationValue;
        public byte iConfiguration;
        public byte bmAttributes;
        public byte MaxPower;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    internal struct USB_DEVICE_DESCRIPTOR {
        public byte bLength;
        public byte bDescriptorType;
        public ushort bcdUSB;
        public byte bDeviceClass;
        public byte bDeviceSubClass;
        public byte bDeviceProtocol;
        public byte bMaxPacketSize0;
        public ushort idVendor;
        public ushort idProduct;
        public ushort bcdDevice;
        public byte iManufacturer;
        public byte iProduct;
        public byte iSerialNumber;
        public byte bNumConfigurations;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct USB_ENDPOINT_DESCRIPTOR {
        public byte bLength;
        public byte bDescriptorType;
        public byte bEndpointAddress;
        public byte bmAttributes;
        public ushort wMaxPacketSize;
        public byte bInterval;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct USB_INTERFACE_DESCRIPTOR {
        public byte bLength;
        public byte bDescriptorType;
        public byte bInterfaceNumber;
        public byte bAlternateSetting;
        public byte bNumEndpoints;
        public byte bInterfaceClass;
        public byte bInterfaceSubClass;
        public byte bInterfaceProtocol;
        public byte iInterface;
    }

    public enum UnitType : int {
        Undefined = 0,
        PC = 1,
        WellaLinUSB = 2,
        WellaLinEthernet = 3,
    }
}
