/*
 * Names the short string codes that identify each command, grouped by area: drive setup, server
 * version and addresses, aborting, OS registration, ATA-level reads and writes, SCSI transfers,
 * disk-to-disk copy and checksums, GPIO, serial-port control, logs, media scan, block comparison,
 * shell commands, fill eraser, server information, large data and signature finder.
 */
namespace Communication
{
	/// <summary>
	/// Each value is a const, so the compiler copies it into every assembly that uses it; after
	/// changing a code, every caller must be rebuilt or it keeps sending the old string.
	/// </summary>
	public static class Commands
	{
		public const string INITIALIZE_DRIVES_CONFIGURATION = "IDC";

		public const string GET_SERVER_VERSION = "GSV";
		public const string GET_SERVER_IPS = "GSP";

		public const string ABORT_OPERATION = "AO";
		public const string CANCEL_ABORT_OPERATION = "CAO";

		public const string REGISTER_IN_OS = "ROS";
		public const string UNREGISTER_FROM_OS = "UFO";
		public const string IS_REGISTERED_IN_OS = "IIO";

		public const string GET_STATUS_FOR_MONITOR = "GSFM";

		public const string IDENTIFY_DEVICE = "ID";

		public const string PROCESS_ATA_COMMAND = "PAC";

		public const string READ_BYTE = "RB";

		public const string READ_SECTOR_DIRECT = "RSD";

		public const string READ_STATUS = "RS";

		public const string READ_STATUS_IMMEDIATE = "RSI";

		public const string READ_WORD = "RW";

		public const string RESET = "R";

		public const string WRITE_BYTE = "WB";

		public const string WRITE_SECTOR_DIRECT = "WSD";

		public const string WRITE_WORD = "WW";


		public const string SCSI_INQUIRE = "SI";

		public const string SCSI_READ_CAPACITY = "SRC";

		public const string SCSI_WRITE_SECTORS = "9";

		public const string SCSI_READ_SECTORS_TIMEOUT = "2";



		public const string VERIFY_SECTORS = "SVC";

		public const string SCSI_PLAN_READING_IN_CACHE = "SPRIC";

		public const string SCSI_ERASE_WITH_PATTERN = "SEWP";



		public const string SCSI_INITIALIZE_DISK_TO_DISK_COPY_MODE = "SIDTD";

		public const string SCSI_STOP_DISK_TO_DISK_COPY_MODE = "SSDTD";

		public const string CHANGE_DISK_TO_DISK_COPY_MODE = "CDTDCM";

		public const string CHANGE_DISK_TO_DISK_COPY_UNREADABLE_PATTERN = "CDTDCUP";

		public const string SCSI_FLUSH_DISK_TO_DISK_COPY_MODE_STATE = "SFDTD";

		public const string SCSI_UPDATE_CHECKSUM_CALCULATION_STATE = "SUCCS";

		public const string SCSI_GET_CHECKSUM_CALCULATION_STATE = "SGCCS";

		public const string CALCULATE_CHECKSUM_AFTER_NEXT_READ = "CCANR";



		public const string GPIO_BULK_WRITE = "GW";

		public const string GPIO_BULK_READ = "GR";

		public const string GPIO_BEGIN_OPERATION = "GBO";

		public const string GPIO_END_OPERATION = "GEO";



		public const string COM_IS_OPEN = "CIO";

		public const string COM_GET_RECEIVED_BYTES_THRESHOLD = "CGRBT";

		public const string COM_SET_RECEIVED_BYTES_THRESHOLD = "CSRBT";

		public const string COM_GET_BAUD_RATE = "CGBR";

		public const string COM_SET_BAUD_RATE = "CSBR";

		public const string COM_GET_PORT_NAME = "CGPN";

		public const string COM_SET_PORT_NAME = "CSPN";

		public const string COM_CLOSE = "CC";

		public const string COM_OPEN = "CO";

		public const string COM_READ = "CR";

		public const string COM_WRITE = "CW";

		public const string COM_DATA_RECEIVED = "CDR";



		public const string LOG_GET_LAST_RECORDS = "LGLR";



		public const string MEDIA_SCAN_START = "MS_START";

		public const string MEDIA_SCAN_END = "MS_END";

		public const string MEDIA_SCAN_READ = "MS_R";

		public const string MEDIA_SCAN_FLUSH_RESULTS = "MS_FR";



		public const string COMPARE_BLOCK_OF_SECTORS = "CBOS";

		public const string COMPARE_BLOCK_WITH_PATTERN = "CBWP";



		public const string RUN_SH_COMMANDS = "RSC";

		public const string START_FILL_ERASER = "START_FE";

		public const string STOP_FILL_ERASER = "STOP_FE";

		public const string FLUSH_FILL_ERASER_RESULTS = "F_FE_R";
		

		/// <summary>
		/// CommandPacketRouter.GetConnectedUserIP sends this code through the information path and
		/// expects one string parameter back.
		/// </summary>
		public const string GET_SERVER_INFORMATION = "GSI";

		public const string SEND_LARGE_DATA = "SLD";


		public const string ENABLE_SIGNATURE_FINDER = "E_SF";

		public const string DISABLE_SIGNATURE_FINDER = "D_SF";

		public const string FLUSH_SIGNATURE_FINDER_RESULTS = "F_SF_R";
	}
}
