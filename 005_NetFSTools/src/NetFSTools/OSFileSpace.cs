/*
 * Each instance owns one native handle opened by the constructor and released by Dispose or the
 * finalizer. Cluster operations pass the cluster index and ClusterSize to the native calls, while
 * ReadData passes a byte offset with a unit of 1. Every failed open, read or write becomes an
 * OSFileSpaceException carrying the last native error code.
 */
namespace NetFSTools
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using Common;

	/// <summary>
	/// An image file or a block device as a space of clusters of ClusterSize bytes, and as a linear space of bytes.
	/// It reads and writes through the LLHelpers device functions.
	/// </summary>
	public class OSFileSpace : IClusterSpace, ILinearSpace, IDisposable
	{
		private readonly string __FileName;
		private readonly uint __ClusterSize;
		private readonly ulong __Size;
		private IntPtr __Handle;

		public OSFileSpace(string FileName, OSFileOpenMode Mode, uint ClusterSize)
		{
			if (String.IsNullOrEmpty(FileName)) throw new ArgumentException(null, "FileName");
			if (ClusterSize == 0) throw new ArgumentOutOfRangeException("ClusterSize");

			__FileName = FileName;
			__ClusterSize = ClusterSize;
			// ReadWriteCreateNew first creates an empty file; FileMode.CreateNew throws if the
			// file already exists.
			if (Mode == OSFileOpenMode.ReadWriteCreateNew)
				new FileStream(FileName, FileMode.CreateNew, FileAccess.Write).Dispose();

			__Handle = Mode == OSFileOpenMode.ReadOnly ? OSSlicedFileSpace.OpenDeviceWRO(FileName) : OSSlicedFileSpace.OpenDeviceWRW(FileName);
			// The native open returns -1 on failure.
			if (__Handle == new IntPtr(-1))
				throw new OSFileSpaceException(Marshal.GetLastPInvokeError(), "Cannot open " + FileName, FileName);
			// The size is taken once at open and does not follow later growth of the file.
			__Size = DeviceSize(FileName);
		}

		~OSFileSpace()
		{
			Dispose();
		}

		public void Dispose()
		{
			// Zeroing the handle makes repeated Dispose calls do nothing, and suppressing
			// finalization stops the finalizer from closing it again.
			if (__Handle != IntPtr.Zero)
			{
				OSSlicedFileSpace.CloseDevice(__Handle);
				__Handle = IntPtr.Zero;
				GC.SuppressFinalize(this);
			}
		}

		public string FileName
		{
			get { return __FileName; }
		}

		public uint ClusterSize
		{
			get { return __ClusterSize; }
		}

		public ulong ClusterCount
		{
			// Rounds down: a 10000-byte file with 4096-byte clusters has 2 clusters.
			get { return __Size / __ClusterSize; }
		}

		public ulong Size
		{
			get { return __Size; }
		}

		public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
		{
			SpaceException.AssertParameters((IClusterSpace)this, StartCluster, ClusterCount, Destination);
			if (!OSSlicedFileSpace.ReadDevice(__Handle, StartCluster, ClusterCount, __ClusterSize, Destination.Data))
				throw new OSFileSpaceException(Marshal.GetLastPInvokeError(), "Read error at cluster " + StartCluster, __FileName);
		}

		public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
		{
			SpaceException.AssertParameters((IClusterSpace)this, StartCluster, ClusterCount, DataToWrite);
			if (!OSSlicedFileSpace.WriteDevice(__Handle, StartCluster, ClusterCount, __ClusterSize, DataToWrite.Data))
				throw new OSFileSpaceException(Marshal.GetLastPInvokeError(), "Write error at cluster " + StartCluster, __FileName);
		}

		public void ReadData(ulong StartPos, uint Size, Segment Destination)
		{
			SpaceException.AssertParameters((ILinearSpace)this, StartPos, Size, Destination);
			// A unit size of 1 makes the native read treat StartPos and Size as byte counts.
			if (!OSSlicedFileSpace.ReadDevice(__Handle, StartPos, Size, 1, Destination.Data))
				throw new OSFileSpaceException(Marshal.GetLastPInvokeError(), "Read error at byte " + StartPos, __FileName);
		}

		/// <summary>
		/// Length of a file, or of a block device as the system reports it (512-byte sectors in /sys/class/block).
		/// </summary>
		private static ulong DeviceSize(string FileName)
		{
			// For a path such as /dev/sdb the size file is looked up under the block directory by
			// the device's file name; otherwise the file length is used.
			string sizeFile = Path.Combine("/sys/class/block", Path.GetFileName(FileName), "size");
			if (FileName.StartsWith("/dev/") && File.Exists(sizeFile))
				return ulong.Parse(File.ReadAllText(sizeFile).Trim()) * 512;
			return (ulong)new FileInfo(FileName).Length;
		}
	}

	public class OSFileSpaceException : System.ComponentModel.Win32Exception
	{
		/// <summary>
		/// Holds the native error code together with the name of the file that failed.
		/// </summary>
		public OSFileSpaceException(int error, string errorMessage, string sourceName) : base(error, errorMessage)
		{
			SourceName = sourceName;
		}

		public string SourceName { get; set; }
	}
}
