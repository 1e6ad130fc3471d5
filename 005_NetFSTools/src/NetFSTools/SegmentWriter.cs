/*
 * Writes segments to a Windows file handle, with an output name of "null" that turns every
 * operation into a no-op. Setting Position past the current end of a non-sparse file first writes
 * zeros up to the target and reports progress through FillZeroNotification. Terminate on the base
 * class aborts that zero fill between chunks, and Dispose closes the handle.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;
using Common;
using OSServices;

namespace NetFSTools
{
	/// <summary>
	/// Provides Write() and Position to be overridden in derived classes
	/// that write segments to an output.
	/// </summary>
	public abstract class SegmentWriter : IDisposable
	{
		/// <summary>
		/// Set by Terminate and read only inside the zero-fill loop of FileSegmentWriter.Position,
		/// where it raises SegmentWriterTerminatedException.
		/// </summary>
		protected bool terminated;

		protected SegmentWriter()
		{ }

		public void Terminate()
		{
			terminated = true;
		}

		#region IDisposable Members

		public abstract void Dispose();

		#endregion

		#region Abstract members

		public abstract long Position
		{
			get;
			set;
		}

		public abstract void Write(Segment s, uint dataLength);
		#endregion
	}

	public class FileSegmentWriter : SegmentWriter
	{
		/// <summary>
		/// Handle to out file
		/// </summary>
		IntPtr streamFile = IntPtr.Zero;
		const int INSUFFICIENT_SPACE_ERROR_CODE = 112;
		Segment zeroSeg;

		private bool __IsNulFile;
		private bool __IsFileSparse;

		EventHandler<FillZeroArgs> __FillZeroNotification;
		/// <summary>
		/// Lock-free add and remove: the handler chain is rebuilt and swapped in with
		/// CompareExchange until no concurrent change intervenes.
		/// </summary>
		public event EventHandler<FillZeroArgs> FillZeroNotification
		{
			add
			{
				EventHandler<FillZeroArgs> current = __FillZeroNotification;
				EventHandler<FillZeroArgs> expected;
				do
				{
					expected = current;
					EventHandler<FillZeroArgs> combined = (EventHandler<FillZeroArgs>)Delegate.Combine(expected, value);
					current = System.Threading.Interlocked.CompareExchange<EventHandler<FillZeroArgs>>(ref __FillZeroNotification, combined, expected);
				} while (current != expected);
			}

			remove
			{
				EventHandler<FillZeroArgs> current = __FillZeroNotification;
				EventHandler<FillZeroArgs> expected;
				do
				{
					expected = current;
					EventHandler<FillZeroArgs> reduced = (EventHandler<FillZeroArgs>)Delegate.Remove(expected, value);
					current = System.Threading.Interlocked.CompareExchange<EventHandler<FillZeroArgs>>(ref __FillZeroNotification, reduced, expected);
				} while (current != expected);
			}
		}

		public FileSegmentWriter(string OutFile, bool CreateNew, bool createSparceFileIfPossible = false)
		{
			uint Le = 0;
			// The name is compared case-insensitively against "null"; such a writer opens no
			// handle and reports length and position 0.
			if (OutFile.ToLower() == "null")
			{
				__IsNulFile = true;
				return;
			}

			// With CreateNew the file is created or truncated. Otherwise an existing file is
			// opened, and only when it is missing is a new one created, which is also the only
			// case where the sparse flag is tried.
			if (CreateNew)
				streamFile = WinHelpers.WinCreateFile(OutFile, WinHelpers.GENERIC_READ | WinHelpers.GENERIC_WRITE, WinHelpers.FILE_SHARE_READ, WinHelpers.CREATE_ALWAYS, WinHelpers.FILE_ATTRIBUTE_NORMAL, out Le);
			else
			{
				streamFile = WinHelpers.WinCreateFile(OutFile, WinHelpers.GENERIC_READ | WinHelpers.GENERIC_WRITE, WinHelpers.FILE_SHARE_READ, WinHelpers.OPEN_EXISTING, WinHelpers.FILE_ATTRIBUTE_NORMAL, out Le);
				if (Le == WinHelpers.ERROR_FILE_NOT_FOUND)
				{
					streamFile = WinHelpers.WinCreateFile(OutFile, WinHelpers.GENERIC_READ | WinHelpers.GENERIC_WRITE, WinHelpers.FILE_SHARE_READ, WinHelpers.CREATE_NEW, WinHelpers.FILE_ATTRIBUTE_NORMAL, out Le);
					if (Le == 0)
					{
						if (createSparceFileIfPossible && CheckSparceSupported(OutFile))
						{
							short t = 0;
							int writtenCount = 0;
							// Failing to set the sparse flag is not an error; the file then stays
							// non-sparse, and Position grows it by writing zeros.
							if (WinHelpers.DeviceIoControl(streamFile, WinHelpers.FSCTL_SET_SPARSE, ref t, 0, IntPtr.Zero, 0, ref writtenCount, IntPtr.Zero) != 0)
								__IsFileSparse = true;
						}
					}
				}
			}

			// Any error left in Le by the last create call becomes a SegmentWriterException
			// carrying the system message.
			if (Le != 0)
				throw new SegmentWriterException(new Win32Exception((int)Le).Message);
		}

		private bool CheckSparceSupported(string OutFile)
		{
			uint volumeSerial = 0, maxComponentLength = 0, fileSystemFlags = 0;
			string strInputStr = Path.GetPathRoot(OutFile);
			if (!WinHelpers.GetVolumeInformation(strInputStr, null, 0, out volumeSerial, out maxComponentLength, out fileSystemFlags, null, 0))
				return false;

			// Sparse support is judged from the flags of the volume holding the root of the output
			// path. If the volume information cannot be read, the answer is false.
			return (fileSystemFlags & WinHelpers.FILE_SUPPORTS_SPARSE_FILES) == WinHelpers.FILE_SUPPORTS_SPARSE_FILES;
		}

		private void DoNotifyFillZero(bool isFillZero, int progressInPercents, long requiredSize)
		{
			EventHandler<FillZeroArgs> handler = __FillZeroNotification;
			if (handler != null)
			{
				handler(this, new FillZeroArgs(isFillZero, requiredSize, progressInPercents));
			}
		}

		/// <summary>
		/// Returns file length
		/// </summary>
		public long Length
		{
			get
			{
				if (__IsNulFile)
					return 0;

				long result = 0;
				bool r = WinHelpers.WinGetFileSizeEx(streamFile, out result);
				if (!r)
					throw new SegmentWriterException("GetFileSizeEx file size failed");

				return result;
			}
		}

		public IntPtr FileHandle
		{
			get
			{
				return streamFile;
			}
		}

		#region SegmentWriter overrides
		public override long Position
		{
			get
			{
				if (__IsNulFile)
					return 0;

				long result = 0;
				WinHelpers.WinSetFilePointerEx(streamFile, 0, out result, WinHelpers.FILE_CURRENT);
				return result;
			}

			set
			{
				if (__IsNulFile)
					return;

				long newPos = 0, length;
				WinHelpers.WinGetFileSizeEx(streamFile, out length);
				// Seeking inside the file, or anywhere in a sparse file, is a plain seek; growing
				// a non-sparse file writes real zeros starting at the old end.
				if (length >= value || __IsFileSparse)
					WinHelpers.WinSetFilePointerEx(streamFile, value, out newPos, WinHelpers.FILE_BEGIN);
				else
				{
					DoNotifyFillZero(true, 0, value);
					try
					{
						if (zeroSeg == null)
						{
							zeroSeg = new Segment(2048 * 1024);
							zeroSeg.FillZero();
						}

						WinHelpers.WinSetFilePointerEx(streamFile, length, out newPos, WinHelpers.FILE_BEGIN);
						// Zeros go out in 2 MiB chunks plus a remainder: growing from 0 to 5 MiB
						// writes two full chunks, reporting 50% before the second, then a 1 MiB
						// remainder.
						long c = (value - length) / zeroSeg.Size;
						int lastPercent = 0;
						for (long i = 0; i < c; i++)
						{
							if (terminated)
								throw new SegmentWriterTerminatedException("Operation was terminated");

							int currPercent = (int)((100 * i) / c);
							if (currPercent != lastPercent)
								DoNotifyFillZero(true, currPercent, value);
							lastPercent = currPercent;
							Write(zeroSeg, zeroSeg.Size);
						}
						Write(zeroSeg, (uint)((value - length) % zeroSeg.Size));
					}
					finally
					{
						// The closing notification with false is sent even when the fill throws,
						// so listeners always see the end of a fill.
						DoNotifyFillZero(false, 0, value);
					}
				}
				WinHelpers.WinSetFilePointerEx(streamFile, 0, out newPos, WinHelpers.FILE_CURRENT);
			}

		}

		/// <summary>
		/// Writes segment dataLength to output
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public override void Write(Segment s, uint dataLength)
		{
			if (__IsNulFile)
				return;

			uint d = 0;
			WinHelpers.WinWriteFile(streamFile, s.Data, dataLength, out d);
			// A short write is turned into an exception: error code 112 raises
			// SegmentWriterOutOfSpaceException, and any other code raises SegmentWriterException.
			if (d != dataLength)
			{
				int ec = Service.GetLastError();
				if (ec == INSUFFICIENT_SPACE_ERROR_CODE)
				{
					throw new SegmentWriterOutOfSpaceException("Not all data was written. Out of disk space.");
				}
				throw new SegmentWriterException(string.Format("Not all data was written ({0})", ec));
			}
		}
		#endregion

		#region IDisposable Members

		public override void Dispose()
		{
			GC.SuppressFinalize(this);

			if (__IsNulFile)
				return;

			// The handle is cleared after closing, so FileHandle no longer returns the closed
			// value.
			WinHelpers.WinCloseHandle(streamFile);
			streamFile = IntPtr.Zero;
		}
		#endregion

	}
}
