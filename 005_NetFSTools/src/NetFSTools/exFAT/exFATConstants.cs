/*
 * exFAT directory entry codes, file attribute bits and stream flags. Entry types in use carry the
 * 0x80 bit, and the file info and file name types also set 0x40, the bit named ENTRY_CONTINUED.
 * Each directory record is 32 bytes, and Standard_Record and EOD_Record are aliases for the file
 * entry and end-of-directory types.
 */
namespace NetFSTools.exFAT
{
	public class exFATConstants
	{
    	public const byte ENTRY_VALID      = 0x80;
		public const byte ENTRY_CONTINUED  = 0x40;
		public const byte ENTRY_EOD        = 0x00;

		public const byte ENTRY_BITMAP     = ENTRY_VALID | 0x01;
		public const byte ENTRY_UPCASE     = ENTRY_VALID | 0x02;
		public const byte ENTRY_LABEL      = ENTRY_VALID | 0x03;
		public const byte ENTRY_FILE       = ENTRY_VALID | 0x05;
		public const byte ENTRY_FILE_INFO  = ENTRY_VALID | 0x40;
    	public const byte ENTRY_FILE_NAME  = ENTRY_VALID | 0x41;

	    public const byte ATTRIB_RO        = 0x01;
	    public const byte ATTRIB_HIDDEN    = 0x02;
		public const byte ATTRIB_SYSTEM    = 0x04;
		public const byte ATTRIB_VOLUME    = 0x08;
		public const byte ATTRIB_DIR       = 0x10;
	    public const byte ATTRIB_ARCH      = 0x20;

	    public const byte FLAG_ALLOCATION_POSSIBLE    = 0x01;
		public const byte FLAG_FAT_CHAIN_INVALID      = 0x02;

		public const byte Standard_Record  = ENTRY_FILE;
		public const byte EOD_Record       = ENTRY_EOD;
		public const uint Record_Size      = 32;
		
	}
}
