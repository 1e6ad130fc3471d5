/*
 * Describes the data streams of an NTFS file by name and size. A small stream holds its bytes in a
 * Segment, either shared with the caller or cloned from it. A big stream collects non-resident
 * transports, keeps the largest DataSize among them as its size, and combines their extents into
 * one ExtentList. That list is built lazily on first access from every transport added so far;
 * later transports are appended to it directly. Compression state is set once through
 * MarkAsCompressed and stays fixed.
 */
namespace NetFSTools
{
	using System;
	using System.Collections.Generic;
	using Common;

	public abstract class NTFSDataStreamDescriptor
	{
		private string        __Name;

		public NTFSDataStreamDescriptor()
		{
			// Streams built without a name get an empty name.
			__Name = "";
		}

		public NTFSDataStreamDescriptor(string AName)
		{
			__Name = AName;
		}

		public abstract UInt64 Size { get; }	

		public string Name
		{
			get
			{
				return __Name;
			}
		}
	}

	public class NTFSSmallDataStreamDescriptor : NTFSDataStreamDescriptor
	{
		private Segment __Segment;
	
		public NTFSSmallDataStreamDescriptor(string Name, Segment Seg, bool CloneSegment) : base(Name)
		{
			// Cloning keeps the descriptor's segment separate from the caller's, so later changes
			// to one leave the other untouched.
			if (CloneSegment)
			{
				__Segment = (Segment)Seg.Clone();
			}
			else
			{
				__Segment = Seg;
			}
		}

		public Segment Segment
		{
			get
			{
				return __Segment;
			}
		}

		public override UInt64 Size
		{
			get
			{
				return __Segment.Size;
			}
		}
	}

	public class NTFSBigDataStreamDescriptor : NTFSDataStreamDescriptor
	{
		private ExtentList                        __ExtentList = null;
		private UInt64                            __Size;
		private bool                              __IsCompressed;
		private byte                              __CompressionUnit;

		 private List<NTFSNonResidentTransport>   __Transports = new List<NTFSNonResidentTransport>();

		public NTFSBigDataStreamDescriptor(string Name) : base(Name)
		{
		}

		public void ExtendWithTransport(NTFSNonResidentTransport transport)
		{
			// Once the list has been built, each new transport's extents are appended at once so
			// the cached list stays complete.
			if (__ExtentList != null)
			{
				 __ExtentList.Extend(transport.Extents);
			}

			__Transports.Add(transport);

			// Size is the largest DataSize of any transport, not a sum.
			if (transport.DataSize > __Size)
			{
				__Size = transport.DataSize;
   			}
		}

		public ExtentList ExtentList
 		{
			get
			{
				if (__ExtentList != null)
				{
					return __ExtentList;
				}

				__ExtentList = new ExtentList();

				foreach(NTFSNonResidentTransport t in __Transports)
				{
					__ExtentList.Extend(t.Extents);
				}

				return __ExtentList;
			}
		}

		public override UInt64 Size
		{
			get
			{
			return __Size;
			}
		}

		public bool IsCompressed
		{
			get
			{
				return __IsCompressed;
			}
		}

		public byte CompressionUnit
		{
			get
			{
				return __CompressionUnit;
			}
		}

		public void MarkAsCompressed(byte ACompressionUnit)
		{
			// Repeated calls must agree on the unit; a zero unit is rejected.
			if (__IsCompressed && (__CompressionUnit != ACompressionUnit))
			{
				throw new NTFSException("Internal error: different compression units for same compressed block");
			}

			if (ACompressionUnit == 0)
			{
				throw new NTFSException("Invalid compression unit value");
			}

			__IsCompressed = true;
			__CompressionUnit = ACompressionUnit;
		}
	}
}
