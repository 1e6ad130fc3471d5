/*
 * Reads NTFS on-disk structures in place from a native Segment buffer: each class keeps the
 * segment and a byte offset and decodes a field with a Marshal read each time a property is
 * accessed. NTFSTransport parses the common attribute header and has resident and non-resident
 * subclasses; the non-resident one decodes its mapping-pair run list into an ExtentList and caches
 * it. NTFSFileNameAttr and NTFSStdInfoAttr read attribute bodies, and NTFSAttrListAttr walks an
 * attribute list into NTFSAttrListEntry views. Because the views read the segment lazily, the
 * segment must stay allocated and unchanged while any view built on it is in use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime;
using Common;

namespace NetFSTools
{
  /// <summary>
  /// Thrown for malformed or unsupported on-disk structures met while parsing.
  /// </summary>
  public class NTFSException : Exception
  {
    public NTFSException(string Message)
      : base(Message)
    { }
  }
  /// <summary>
  /// Common attribute header at __Offset within __Segment: type at byte 0, total length at 4,
  /// non-resident flag at 8, name length at 9, name offset at 10 and flags at 12. The constructor
  /// checks the header against the segment size before a subclass reads anything further.
  /// </summary>
  public abstract class NTFSTransport
  {
    private Segment __Segment = null;
    private uint __Offset = 0;
    
    /// <summary>
    /// Resident attributes return null here; non-resident ones return their decoded ExtentList.
    /// </summary>
    public abstract object ContentDescriptor
    {
      get;
    }

    public ATTR_TYPES Type
    {
      get
      {
        return (ATTR_TYPES)Marshal.ReadInt32(__Segment.Data, (int)__Offset);
      }
    }
    public ATTR_FLAGS Flags
    {
      get 
      { 
        return (ATTR_FLAGS)Marshal.ReadInt32(__Segment.Data, (int)(__Offset + 12)); 
      }
    }
    public uint Length
    { 
      get
      { 
        return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset + 4)); 
      } 
    }
    public bool Resident
    {
      get
      {
        // A zero byte at offset 8 means the value is stored inside the record; any other value
        // means it lives in clusters described by a run list.
        return Marshal.ReadByte(__Segment.Data, (int)(__Offset + 8)) == 0;
      }
    }
    public ushort NameOffset
    { 
      get
      {
        return (ushort)Marshal.ReadInt16(__Segment.Data, (int)(__Offset + 10)); 
      } 
    }
    /// <summary>
    /// Counted in UTF-16 characters, so the name takes twice this many bytes.
    /// </summary>
    public byte NameLength
    {
      get
      {
        return Marshal.ReadByte(__Segment.Data, (int)(__Offset + 9)); 
      }
    }
    public string Name
    {
      get
      {
        // The name offset is relative to the start of the attribute, not to the start of the
        // segment.
        return Marshal.PtrToStringUni(IntPtr.Add(__Segment.Data, (int)(__Offset + this.NameOffset)), this.NameLength);
      }
    }

    public NTFSTransport(Segment ASegment, uint AOffset)
    {
      __Segment = ASegment;
      __Offset = AOffset;

      uint l = ASegment.Size;
      ATTR_TYPES type = this.Type;

      // The type is checked before the length so that a header with an unknown type is rejected
      // before its size fields are trusted.
      if (!is_valid_attr_type(type))
      {
        throw new NTFSException("Invalid attribute type: " + type);
      }

      uint length = this.Length;

      // The whole attribute must fit in the segment; e.g. an attribute at offset 0x38 with length
      // 0x60 needs a segment of at least 0x98 bytes.
      if (AOffset + length > l)
      {
        throw new NTFSException("Invalid attribute length: " + length);
      }

      // The factor 2 turns characters into bytes: a 4-character name at name offset 0x40 needs
      // AOffset + 0x48 bytes in the segment.
      if (AOffset + this.NameOffset + this.NameLength * 2 > l)
      {
        throw new NTFSException("Invalid attribute name offset/length: " + this.NameOffset + "/" + this.NameLength);
      }
    }

    /// <summary>
    /// Returns true only for the ATTR_TYPES members listed; any other number read from disk is
    /// rejected. NTFSAttrListAttr also uses it to check list entries.
    /// </summary>
    public static bool is_valid_attr_type(ATTR_TYPES type)
    {
      switch (type)
      {
        case ATTR_TYPES.AT_UNUSED: return true;
        case ATTR_TYPES.AT_STANDARD_INFORMATION: return true;
        case ATTR_TYPES.AT_ATTRIBUTE_LIST: return true;
        case ATTR_TYPES.AT_FILE_NAME: return true;
        case ATTR_TYPES.AT_OBJECT_ID: return true;
        case ATTR_TYPES.AT_SECURITY_DESCRIPTOR: return true;
        case ATTR_TYPES.AT_VOLUME_NAME: return true;
        case ATTR_TYPES.AT_VOLUME_INFORMATION: return true;
        case ATTR_TYPES.AT_DATA: return true;
        case ATTR_TYPES.AT_INDEX_ROOT: return true;
        case ATTR_TYPES.AT_INDEX_ALLOCATION: return true;
        case ATTR_TYPES.AT_BITMAP: return true;
        case ATTR_TYPES.AT_REPARSE_POINT: return true;
        case ATTR_TYPES.AT_EA_INFORMATION: return true;
        case ATTR_TYPES.AT_EA: return true;
        case ATTR_TYPES.AT_PROPERTY_SET: return true;
        case ATTR_TYPES.AT_LOGGED_UTILITY_STREAM: return true;
        case ATTR_TYPES.AT_FIRST_USER_DEFINED_ATTRIBUTE: return true;
        case ATTR_TYPES.AT_END: return true;
        default: return false;
      }
    }

    public Segment Segment { get { return __Segment; } }
    public uint Offset { get { return __Offset; } }
  }

  /// <summary>
  /// View of an attribute whose value is stored inline after the header; building it on a
  /// non-resident header throws.
  /// </summary>
  public class NTFSResidentTransport : NTFSTransport
  {
    public NTFSResidentTransport(Segment ASegment, uint AOffset)
      : base(ASegment, AOffset)
    {
      // The base constructor has already validated the header; this only checks that the caller
      // picked the matching subclass.
      if (!this.Resident)
      {
        throw new NTFSException("Internal parser error");
      }
    }

    public override object ContentDescriptor
    {
      get { return null; }
    }

    /// <summary>
    /// Length in bytes at offset 16; ValueOffset at offset 20 says where the value starts, counted
    /// from the attribute start.
    /// </summary>
    public uint ValueLength
    {    
      get
      {
        return (uint)Marshal.ReadInt32(Segment.Data, (int)(Offset + 16));
      } 
    }
    public ushort ValueOffset
    {           
      get
      {
        return (ushort)Marshal.ReadInt16(Segment.Data, (int)(Offset + 20));
      } 
    }
    public byte[] Value
    { 
      get
      {
        // Each access copies ValueLength bytes into a new managed array, so the caller gets a
        // snapshot it can keep after the segment is released.
        uint len = this.ValueLength;
        byte[] result = new byte[len];
        
        Marshal.Copy(IntPtr.Add(Segment.Data, (int)(Offset + this.ValueOffset)), result, 0, (int)len);

        return result;
      }
    }
  }

  /// <summary>
  /// Reads a FILE_NAME attribute body at __Offset: parent reference at 0, four timestamps from 8 to
  /// 32, allocated and real size at 40 and 48, attribute flags at 56, EA size or reparse tag at 60,
  /// name length at 64, name type at 65 and the UTF-16 name from 66. __MFTRef, the record the name
  /// belongs to, is supplied by the caller and not read from the body.
  /// </summary>
  public class NTFSFileNameAttr : IFileNameInfo, IFileAttributes
  {
    private Segment __Segment = null;
    private uint __Offset = 0;
    private uint __AttrSize = 0;
    private ulong __MFTRef = 0;

    public NTFSFileNameAttr(Segment ASegment, uint AOffset, uint AAttrSize, ulong AMFTRef)
    {
      __Segment = ASegment;
      __MFTRef = AMFTRef;
      __Offset = AOffset;
      __AttrSize = AAttrSize;

      // The declared attribute size must fit in the segment before the body's own fields are
      // checked.
      if (AOffset + AAttrSize > ASegment.Size)
      {
        throw new Exception("FILE_NAME_ATTR overflows segment");
      }

      // Any bit outside the WIN32, DOS and POSIX flags makes the body invalid; a combined
      // WIN32|DOS value passes.
      if ((this.FileNameType & ~(FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32 | FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS | FILE_NAME_TYPE_FLAGS.FILE_NAME_POSIX)) != 0)
      {
        throw new Exception("FILE_NAME_ATTR invalid file name type");
      }

      // The name starts at byte 66 and holds FileNameLength UTF-16 characters; e.g. 12 characters
      // end at byte 90, which must lie inside the segment.
      if (__Offset + 66 + 2 * this.FileNameLength > ASegment.Size)
      {
        throw new Exception("FILE_NAME_ATTR invalid file name length");
      }

      if (this.FileNameLength == 0)
      {
        throw new Exception("FILE_NAME_ATTR zero file name length");
      }
    }

    public ulong ParentDirectoryMFTRef
    {
      get
      {
        return (ulong)Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 0));
      }
    }

    /// <summary>
    /// The timestamps are Windows FILETIME values; DateTime.FromFileTime converts them to local
    /// time and throws ArgumentOutOfRangeException for negative values.
    /// </summary>
    public System.DateTime LastMFTChangeTime
    {
      get
      {
        long l = Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 24));

        return DateTime.FromFileTime(l);
      }
    }
    /// <summary>
    /// On disk, creation time is at 8, modification at 16, record change at 24 and access at 32;
    /// the properties are declared in a different order.
    /// </summary>
    public System.DateTime CreateTime
    {
      get
      {
        long l = Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 8));
        return DateTime.FromFileTime(l);
      }
    }

    public System.DateTime ModifyTime
    {
      get
      {
        long l = Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 16));
        return DateTime.FromFileTime(l);
      }
    }
    public System.DateTime AccessTime
    {
      get
      {
        long l = Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 32));
        return DateTime.FromFileTime(l);
      }
    }
   
    public long AllocatedSize
    {
      get 
      {
        return Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 40));
      }
    }
    public ulong FileSize
    {
      get
      { 
        return (ulong)Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 48)); 
      }
    }
    
    public ulong MFTRef
    {
      get 
      { 
        return __MFTRef; 
      }
    }
    public FILE_ATTR_FLAGS FileAttrFlags
    {
      get
      {
        uint v = (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset + 56));
        uint b0 = (v >> 0) & 0xFF;
        uint b1 = (v >> 8) & 0xFF;
        uint b2 = (v >> 16) & 0xFF;
        uint b3 = (v >> 24) & 0xFF;

        v = (b3 << 24) | (b2 << 16) | (b1 << 8) | (b0 << 0); // little-endian on disk
        return (FILE_ATTR_FLAGS)v;
      }
    }
    /// <summary>
    /// PackedEASize and ReparsePointTag read the same bytes at offset 60; PackedEASize uses only
    /// the low two of them.
    /// </summary>
    public ushort PackedEASize
    {
      get
      {
        return (ushort)Marshal.ReadInt16(__Segment.Data, (int)(__Offset + 60));
      }
    }
    public uint ReparsePointTag
    {
      get
      {
        return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset + 60));
      }
    }
    
    /// <summary>
    /// Length in UTF-16 characters, 0 to 255; the constructor rejects 0.
    /// </summary>
    public byte FileNameLength
    {
      get 
      {
        return Marshal.ReadByte(__Segment.Data, (int)(__Offset + 64));
      }
    }
    public FILE_NAME_TYPE_FLAGS FileNameType
    {
      get
      { 
        return (FILE_NAME_TYPE_FLAGS)Marshal.ReadByte(__Segment.Data, (int)(__Offset + 65));
      }
    }

    /// <summary>
    /// True whenever the WIN32 bit is set, including a combined WIN32|DOS name; IsWin32FileNameOnly
    /// needs WIN32 exactly.
    /// </summary>
    public bool IsWin32FileName
    {
      get { return (this.FileNameType & NetFSTools.FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32) == NetFSTools.FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32; }
    }
    public bool IsWin32FileNameOnly
    {
      get { return this.FileNameType == NetFSTools.FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32; }
    }
    public bool IsDOSFileName
    {
      get { return (this.FileNameType & NetFSTools.FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS) == NetFSTools.FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS; }
    }
    public bool IsDOSFileNameOnly
    {
      get { return this.FileNameType == NetFSTools.FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS; }
    }
    /// <summary>
    /// Compares the whole type for equality instead of testing a single bit.
    /// </summary>
    public bool IsPosixFileName
    {
      get { return this.FileNameType == NetFSTools.FILE_NAME_TYPE_FLAGS.FILE_NAME_POSIX; }
    }
    public string FileName
    {
      get 
      { 
        return Marshal.PtrToStringUni(IntPtr.Add(__Segment.Data, (int)(__Offset + 66)), this.FileNameLength); 
      }
    }

    /// <summary>
    /// Maps only the hidden, archive, read-only, system and temporary flags to FileAttributes;
    /// other FILE_ATTR_FLAGS bits, the directory bit among them, are dropped here, and directory
    /// state is exposed through IsDirectory.
    /// </summary>
    public FileAttributes Attributes
    {
      get
      {
        FileAttributes result = 0;
        FILE_ATTR_FLAGS attrs = this.FileAttrFlags;

        if ((attrs & NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_HIDDEN) == NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_HIDDEN)
        {
          result |= FileAttributes.Hidden;
        }
        if ((attrs & NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_ARCHIVE) == NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_ARCHIVE)
        {
          result |= FileAttributes.Archive;
        }
        if ((attrs & NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_READONLY) == NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_READONLY)
        {
          result |= FileAttributes.ReadOnly;
        }
        if ((attrs & NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_SYSTEM) == NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_SYSTEM)
        {
          result |= FileAttributes.System;
        }
        if ((attrs & NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_TEMPORARY) == NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_TEMPORARY)
        {
          result |= FileAttributes.Temporary;
        }

        return result;
      }
    }

    /// <summary>
    /// Descriptors are boxed ulong MFT references: the parent's comes from the body and this
    /// record's from the constructor.
    /// </summary>
    public object ParentDirectoryDescriptor
    {
      get { return this.ParentDirectoryMFTRef; }
    }
    public object Descriptor
    {
      get { return __MFTRef; }
    }
    public bool IsDirectory
    {
      get { return (FileAttrFlags & NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_DIRECTORY) == NetFSTools.FILE_ATTR_FLAGS.FILE_ATTR_DIRECTORY; }
    }
    /// <summary>
    /// Only a name whose type is exactly DOS counts as an alias; a combined WIN32|DOS name does
    /// not.
    /// </summary>
    public bool IsAlias
    {
      get { if (this.IsDOSFileNameOnly) { return true; } return false; }
    }
  }

  /// <summary>
  /// One attribute list entry read in place: type at 0, entry length at 4, name length at 6, name
  /// offset at 7, lowest VCN at 8, record reference at 16 and instance at 24. The constructor does
  /// no checks; NTFSAttrListAttr validates type and length before creating an entry.
  /// </summary>
  public class NTFSAttrListEntry
  {
    private Segment __Segment = null;
    private uint __Offset = 0;

    public ATTR_TYPES Type 
    { 
      get
      {
        return (ATTR_TYPES)Marshal.ReadInt32(__Segment.Data, (int)(__Offset + 0)); 
      } 
    }
    public ushort Length 
    { 
      get
      {
        return (ushort)Marshal.ReadInt16(__Segment.Data, (int)(__Offset + 4)); 
      } 
    }
    public byte NameLength 
    { 
      get
      {
        return Marshal.ReadByte(__Segment.Data, (int)(__Offset + 6)); 
      } 
    }
    public byte NameOffset 
    { 
      get
      {
        return Marshal.ReadByte(__Segment.Data, (int)(__Offset + 7));
      } 
    }
    public ulong LowestVCN 
    { 
      get 
      {
        return (ulong)Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 8)); 
      }
    }
    public ulong MFTReference 
    { 
      get
      {
        return (ulong)(Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 16))) & NetFSConstants.NTFS_MFT_REF_MASK; 
      }
    }
    public ushort Instance
    { 
      get
      {
        return (ushort)Marshal.ReadInt16(__Segment.Data, (int)(__Offset + 24)); 
      } 
    }
    public string Name
    {
      get
      {
        // Reads NameLength UTF-16 characters starting 26 bytes into the entry.
        return Marshal.PtrToStringUni(IntPtr.Add(__Segment.Data, (int)(__Offset + 26)), this.NameLength);
      }
    }

    public NTFSAttrListEntry(Segment ASegment, uint AOffset)
    {
      __Segment = ASegment;
      __Offset = AOffset;
    }
  }

  /// <summary>
  /// Parses a sequence of attribute list entries into NTFSAttrListEntry views that keep pointing
  /// into the parsed segment.
  /// </summary>
  public class NTFSAttrListAttr : IEnumerable<NTFSAttrListEntry>
  {
    private List<NTFSAttrListEntry> __Entries = new List<NTFSAttrListEntry>();
    private Segment __Segment;

    public int Count
    {
      get
      {
        return __Entries.Count;
      }
    }
    public NTFSAttrListEntry this[int idx]
    {
      get
      {
        return __Entries[idx];
      }
    }

    public NTFSAttrListAttr(Segment ASegment, uint AOffset, uint ASizeLimit)
    {
      __Segment = ASegment;
      __Initialize(__Segment, AOffset, ASizeLimit);
    }

    /// <summary>
    /// Walks the entries by their own length fields until an AT_END type, a zero length, the
    /// segment end, or ASizeLimit bytes consumed. E.g. entries of 32 and 40 bytes from pos 0 leave
    /// pos and total_size at 72, so a limit of 72 stops the walk there.
    /// </summary>
    private void __Initialize(Segment ASegment, uint AOffset, uint ASizeLimit)
    {
      uint pos = AOffset;
      uint total_size = 0;

      // More than 8 bytes must remain after pos, which covers the type and length reads below.
      while (pos + 8 < ASegment.Size && total_size < ASizeLimit)
      {
        ATTR_TYPES type = (ATTR_TYPES)Marshal.ReadInt32(ASegment.Data, (int)pos);
        // An unknown type aborts the whole parse instead of skipping the entry.
        if (!NTFSTransport.is_valid_attr_type(type))
        {
          throw new NTFSException("Invalid attribute in attribute list");
        }

        uint size = (uint)Marshal.ReadInt16(ASegment.Data, (int)pos + 4);

        if (type == ATTR_TYPES.AT_END)
        {
          break;
        }
        // A zero length would never advance pos, so parsing ends and keeps the entries gathered so
        // far.
        if (size == 0)
        {
          return;
        }
        // An entry that runs past the segment end throws, and the entries already collected are
        // lost with the object.
        if (size + pos > ASegment.Size)
        {
          throw new NTFSException("Invalid attribute list content");
        }

        __Entries.Add(new NTFSAttrListEntry(ASegment, pos));

        pos += size;
        total_size += size;
      }
    }

    /// <summary>
    /// Reads SizeLimit bytes from position pos of Space into a new segment and parses them from
    /// offset 0; lists over 256 KiB (262,144 bytes) are refused before anything is allocated.
    /// </summary>
    public NTFSAttrListAttr(ILinearSpace Space, ulong pos, uint SizeLimit)
    {
      if (SizeLimit > 256 * 1024)
      {
        throw new NTFSException("Invalid NTFS attribute list - too big");
      }
      Segment seg = new Segment(SizeLimit);
      Space.ReadData(pos, SizeLimit, seg);
      __Initialize(seg, 0, SizeLimit);
    }

    #region IEnumerable<NTFSAttrListEntry> Members

    public IEnumerator<NTFSAttrListEntry> GetEnumerator()
    {
      return __Entries.GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return __Entries.GetEnumerator();
    }

    #endregion
  }

  /// <summary>
  /// Reads a STANDARD_INFORMATION body in place. Its size picks the layout: exactly 48 bytes is
  /// taken as version 1.2, with only the times and flags, and any other size as version 3.0, whose
  /// extra fields run from offset 36 to the USN at 64.
  /// </summary>
  public class NTFSStdInfoAttr
  {
    public enum STD_INFO_VER
    {
      siVER_1_2 = 0,
      siVER_3_0 = 1, 
    }

    private Segment __Segment = null;
    private uint __Offset = 0;
    private uint __AttrSize = 0;
    private STD_INFO_VER __Version;


    public NTFSStdInfoAttr(Segment ASegment, uint AOffset, uint AAttrSize)
    {
      __Segment = ASegment;
      __Offset = AOffset;
      __AttrSize = AAttrSize;

      if (__AttrSize == 48)
      {
        __Version = STD_INFO_VER.siVER_1_2;
      }
      else
      {
        __Version = STD_INFO_VER.siVER_3_0;
      }
    }

    #region Filetime_vN ==================================================
    /// <summary>
    /// These four times are returned as raw FILETIME ticks, whereas NTFSFileNameAttr converts its
    /// times to DateTime.
    /// </summary>
    public long CreationTime 
    { 
      get
      {
        return Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 0));
      } 
    }
    public long LastDataChangeTime 
    { 
      get
      {
        return Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 8)); 
      } 
    }
    public long LastMFTChangeTime 
    { 
      get
      {
        return Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 16)); 
      } 
    }
    public long LastAccessTime 
    {
      get
      {
        return Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 24)); 
      } 
    }
    #endregion

    public FILE_ATTR_FLAGS FileAttributes
    {
      get
      {
        return (FILE_ATTR_FLAGS)Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 32));
      }
    }
    public STD_INFO_VER Version { get { return __Version; } }
    public uint MaximumVersions
    {
      get
      {
        // Version > 0 means siVER_3_0; asking a 1.2 attribute for a 3.0 field throws instead of
        // reading past its 48 bytes.
        if (this.Version > 0)
        {
          return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset + 36));
        }
        else
        {
          throw new NTFSException("Invalid attribute query for given attribute version");
        }
      }
    }
    public uint VersionNumber
    {
      get
      {
        if (this.Version > 0)
        {
          return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset + 40));
        }
        else
        {
          throw new NTFSException("Invalid attribute query for given attribute version");
        }
      }
    }
    public uint ClassId
    {
      get
      {
        if (this.Version > 0)
        {
          return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset + 44));
        }
        else
        {
          throw new NTFSException("Invalid attribute query for given attribute version");
        }
      }
    }
    public uint OwnerId
    {
      get
      {
        if (this.Version > 0)
        {
          return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset + 48));
        }
        else
        {
          throw new NTFSException("Invalid attribute query for given attribute version");
        }
      }
    }
    public uint SecurityId
    {
      get
      {
        if (this.Version > 0)
        {
          return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset + 52));
        }
        else
        {
          throw new NTFSException("Invalid attribute query for given attribute version");
        }
      }
    }
    public ulong QuotaCharged
    {
      get
      {
        if (this.Version > 0)
        {
          return (ulong)Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 56));
        }
        else
        {
          throw new NTFSException("Invalid attribute query for given attribute version");
        }
      }
    }
    public ulong Usn
    {
      get
      {
        if (this.Version > 0)
        {
          return (ulong)Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 64));
        }
        else
        {
          throw new NTFSException("Invalid attribute query for given attribute version");
        }
      }
    }
  }

  /// <summary>
  /// View of an attribute stored outside the record: header fields from offset 16 to 56 give the
  /// VCN range, the run list offset, the compression unit and the sizes. The run list at
  /// MappingPairsOffset is decoded into an ExtentList on first use.
  /// </summary>
  public class NTFSNonResidentTransport : NTFSTransport
  {
    public NTFSNonResidentTransport(Segment ASegment, uint AOffset)
      : base(ASegment, AOffset)
    {
      if (this.Resident)
      {
        throw new NTFSException("Internal parser error");
      }
    }

    public ulong LowestVCN 
    { 
      get
      {
        return (ulong)Marshal.ReadInt64(Segment.Data, (int)(Offset + 16));
      }
    }
    public ulong HighestVCN 
    { 
      get
      {
        return (ulong)Marshal.ReadInt64(Segment.Data, (int)(Offset + 24)); 
      } 
    }
    public ushort MappingPairsOffset 
    { 
      get
      {
        return (ushort)Marshal.ReadInt16(Segment.Data, (int)(Offset + 32));
      } 
    }
    public byte CompressionUnit 
    { 
      get
      {
        return Marshal.ReadByte(Segment.Data, (int)(Offset + 34));
      } 
    }
    public ulong AllocatedSize 
    { 
      get
      {
        return (ulong)Marshal.ReadInt64(Segment.Data, (int)(Offset + 40));
      } 
    }
    public ulong DataSize
    {
      get
      {
        return (ulong)Marshal.ReadInt64(Segment.Data, (int)(Offset + 48));
      } 
    }
    public ulong InitializedSize 
    { 
      get
      {
        return (ulong)Marshal.ReadInt64(Segment.Data, (int)(Offset + 56)); 
      } 
    }
    public ulong CompressedSize 
    { 
      get
      {
        // The compressed size field is read only when the header is longer than 64 bytes and the
        // compressed flag is set; in any other case the query throws.
        if (this.Length > 64 && IsCompressed)
        {
          return (ulong)Marshal.ReadInt64(Segment.Data, (int)(Offset + 64));
        }
        else
        {
          throw new NTFSException("Invalid attribute query: Compressed size for non-compressed attribute");
        }
      } 
    }

    #region Helpers 
    /// <summary>
    /// Filled on the first Extents access and reused afterwards, so later changes to the segment
    /// bytes are not seen.
    /// </summary>
    private ExtentList __CachedExtents = null;
    public ExtentList Extents
    {
      get
      {
        if (__CachedExtents != null)
        {
          return __CachedExtents;
        }

        // The run list goes from MappingPairsOffset to the end of the attribute, so its size is
        // Length minus that offset; virtual cluster numbering starts at LowestVCN.
        __CachedExtents = __DecodeExtents(
          IntPtr.Add(Segment.Data, (int)(Offset + MappingPairsOffset)),
          this.Length - MappingPairsOffset,
          LowestVCN);
        return __CachedExtents;
      }
    }
    
    public override object ContentDescriptor
    {
      get { return this.Extents; }
    }
    public bool IsCompressed
    {
      get { return (Flags & ATTR_FLAGS.ATTR_IS_COMPRESSED) == ATTR_FLAGS.ATTR_IS_COMPRESSED; }
    }

    /// <summary>
    /// Returns the Tag of the first extent, or ulong.MaxValue when the run list has no runs.
    /// </summary>
    public ulong FirstLCN
    {
      get
      {
        if (Extents != null)
        {
          if (Extents.Count > 0)
          {
            return Extents[0].Tag;
          }
          else
          {
            return ulong.MaxValue;
          }
        }
        else
        {
          return ulong.MaxValue;
        }
      }
    }
    #endregion

    /// <summary>
    /// Decodes NTFS mapping pairs. Each run starts with a header byte: the low nibble gives how
    /// many bytes hold the run length, the high nibble how many hold the cluster offset. Both
    /// values follow in little-endian order, and the offset is signed and relative to the previous
    /// run. A zero header ends the list; each run is added with its starting VCN, absolute position
    /// and length, and VCN then advances by the length.
    /// </summary>
    private ExtentList __DecodeExtents(IntPtr DataPtr, uint DataSize, ulong LowestVCN)
    {
      ExtentList result = new ExtentList();
      byte b;
      int start = 0;
      int i;
      ulong DLen;
      long LLen;
      uint LenCount, OffsetCount;
      ulong DataOffset = 0;
      long Offset = 0;
      ulong VCN = LowestVCN;

      while (true)
      {
        // A zero header ends the list; any other header needs at least one more byte inside
        // DataSize.
        b = Marshal.ReadByte(DataPtr, start++);
        if (b == 0)
        {
          break;
        }
        else if (start >= DataSize)
        {
          throw new NTFSException("Extent-list decode error: invalid extent-list buffer. Stage#1.");
        }

        // A set bit 3 or 7 would mean a count of 8 or more bytes, which is rejected.
        if ((b & 0x88) != 0)
        {
          throw new NTFSException("Extent-list decode error: unsupported structures found.");
        }

        OffsetCount = (uint)(b >> 4);
        LenCount = (uint)(b & 0x0F);

        // The run's bytes must end before DataSize, leaving room for at least the next header or
        // the terminating zero.
        if ((start + LenCount + OffsetCount) >= DataSize)
        {
          throw new NTFSException("Extent-list decode error: invalid extent-list buffer. Stage#2.");
        }

        // Length bytes are read from the last down to the first, so the first stored byte ends up
        // least significant; e.g. bytes 0x00 0x01 give 256 clusters.
        DLen = 0;
        if (LenCount > 0)
        {
          i = (int)LenCount - 1;
          for (; i >= 0; i--)
          {
            DLen <<= 8;
            b = Marshal.ReadByte(DataPtr, start + i);
            DLen |= b;
          }
        }
        start += (int)LenCount;

        LLen = 0;
        // When the top offset byte has its high bit set, LLen starts at -1 so the shifts
        // sign-extend; e.g. a single byte 0xF0 gives -256 | 0xF0 = -16, a move 16 clusters back.
        if (OffsetCount > 0 && Marshal.ReadByte(DataPtr, start + (int)OffsetCount - 1) >= 128)
        {
          LLen = -1;
        }
        if (OffsetCount > 0)
        {
          i = (int)OffsetCount - 1;
          for (; i >= 0; i--)
          {
            LLen <<= 8;
            b = Marshal.ReadByte(DataPtr, start + i);
            LLen |= b;
          }
        }
        start += (int)OffsetCount;

        // The offsets are deltas, and the running Offset turns them into absolute positions; e.g.
        // deltas 0x5634 and then -16 give 0x5634 and 0x5624.
        LLen += Offset;
        Offset = LLen;

        // A run with no offset bytes is sparse and gets the marker ulong.MaxValue - 1 instead of a
        // real position; LLen is 0 for it, so the running Offset is unchanged.
        if (OffsetCount > 0)
        {
          DataOffset = (ulong)Offset;
          result.AddMapping(VCN, DataOffset, DLen);
        }
        else
        {
          result.AddMapping(VCN, ulong.MaxValue - 1, DLen);
        }

        VCN = VCN + DLen;
      }

      return result;
    }
  }
}
