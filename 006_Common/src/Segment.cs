using System;
using System.Runtime.InteropServices;

namespace Common
{
    /// <summary>
    /// Block of unmanaged memory: either owned (allocated and zeroed here, freed by the finalizer)
    /// or a view into a parent segment or a foreign pointer that shares its memory.
    /// </summary>
    public class Segment : ILinearSpace, ICloneable
    {
        readonly IntPtr __Data;
        readonly uint __Size;
        readonly bool __OwnsMemory;
        readonly Segment __Parent; // keeps the parent's memory alive while the view lives

        /// <summary>
        /// Allocates a zero-filled block of the given size.
        /// </summary>
        public Segment(long Size)
        {
            if (Size < 0 || Size > UInt32.MaxValue)
                throw new ArgumentOutOfRangeException("Size");

            __Size = (uint)Size;
            // AllocHGlobal is given at least 1 byte, so an empty segment still has a real pointer;
            // Size stays 0.
            __Data = Marshal.AllocHGlobal(Size == 0 ? 1 : (IntPtr)Size);
            __OwnsMemory = true;
            // AllocHGlobal does not clear memory.
            FillZero();
        }

        /// <summary>
        /// A view from Offset to the end of the parent.
        /// </summary>
        public Segment(Segment Parent, long Offset)
            : this(Parent, Offset, Parent == null ? 0 : Parent.Size - Offset)
        { }

        /// <summary>
        /// A view of Size bytes at Offset of the parent; it shares the parent's memory.
        /// </summary>
        public Segment(Segment Parent, long Offset, long Size)
        {
            // The two-argument constructor passes Size 0 for a null Parent, so a null parent is
            // reported here as ArgumentNullException rather than as a NullReferenceException on
            // Parent.Size.
            if (Parent == null)
                throw new ArgumentNullException("Parent");
            // The view must lie inside the parent. For a 100-byte parent, Offset 90 with Size 10
            // is accepted and Size 11 is rejected. An Offset past the parent's end gives a
            // negative Size in the two-argument constructor, which fails here too.
            if (Offset < 0 || Size < 0 || Offset + Size > Parent.Size)
                throw new ArgumentOutOfRangeException("Offset", "The view [" + Offset + "; " + Size + "] is outside the parent segment of " + Parent.Size + " bytes");

            // Holding the parent keeps its finalizer from freeing the memory this view points
            // into.
            __Parent = Parent;
            __Data = Parent.Data + (nint)Offset;
            __Size = (uint)Size;
            __OwnsMemory = false;
        }

        /// <summary>
        /// Wraps foreign memory; when OwnsMemory is set, it was allocated by AllocHGlobal and is freed here.
        /// </summary>
        public Segment(IntPtr Data, uint Size, bool OwnsMemory)
        {
            __Data = Data;
            __Size = Size;
            __OwnsMemory = OwnsMemory;
        }

        ~Segment()
        {
            // Views and non-owning wrappers never free; a zero pointer is skipped even when owned.
            if (__OwnsMemory && __Data != IntPtr.Zero)
                Marshal.FreeHGlobal(__Data);
        }

        public IntPtr Data
        {
            get { return __Data; }
        }

        public uint Size
        {
            get { return __Size; }
        }

        ulong ILinearSpace.Size
        {
            get { return __Size; }
        }

        /// <summary>
        /// Copies Count bytes between native buffers (overlapping ranges allowed).
        /// </summary>
        public static unsafe void HLCopyMemory(IntPtr Destination, IntPtr Source, uint Count)
        {
            Buffer.MemoryCopy((void*)Source, (void*)Destination, Count, Count);
        }

        public void FillZero()
        {
            FillZero(0, __Size);
        }

        public unsafe void FillZero(uint Offset, uint Count)
        {
            CheckRange(Offset, Count);
            NativeMemory.Clear((byte*)__Data + Offset, Count);
        }

        public unsafe void FillRandomly()
        {
            // A Span holds at most int.MaxValue bytes, so large segments are filled in chunks. For
            // 3221225472 bytes the chunks are 2147483647 and 1073741825.
            for (long offset = 0; offset < __Size; offset += int.MaxValue)
                Helper.GetRandom().NextBytes(new Span<byte>((byte*)__Data + offset, (int)Math.Min(__Size - offset, int.MaxValue)));
        }

        /// <summary>
        /// Copies Count bytes from Source at SourceOffset to this segment at DestinationOffset.
        /// </summary>
        public void FillFrom(Segment Source, uint SourceOffset, uint DestinationOffset, uint Count)
        {
            if (Source == null)
                throw new ArgumentNullException("Source");
            // HLCopyMemory checks nothing, so both ranges are checked before the copy.
            Source.CheckRange(SourceOffset, Count);
            CheckRange(DestinationOffset, Count);
            HLCopyMemory(__Data + (nint)DestinationOffset, Source.Data + (nint)SourceOffset, Count);
        }

        public void ReadData(ulong StartPos, uint Size, Segment Destination)
        {
            if (Destination == null)
                throw new ArgumentNullException("Destination");
            // This check comes before the cast to uint so that a position such as 4294967296 is
            // rejected instead of wrapping to 0.
            if (StartPos > __Size)
                throw new ArgumentOutOfRangeException("StartPos");
            Destination.FillFrom(this, (uint)StartPos, 0, Size);
        }

        public void ReadData(ulong StartPos, uint Size, byte[] Destination)
        {
            if (Destination == null)
                throw new ArgumentNullException("Destination");
            if (StartPos > __Size)
                throw new ArgumentOutOfRangeException("StartPos");
            CheckRange((uint)StartPos, Size);
            Marshal.Copy(__Data + (nint)StartPos, Destination, 0, (int)Size);
        }

        /// <summary>
        /// Compares the contents of two segments. With CheckSize, segments of different sizes differ;
        /// without it, the common length is compared.
        /// </summary>
        public unsafe bool IsMemEqual(Segment Other, bool CheckSize)
        {
            if (Other == null)
                return false;
            if (CheckSize && Other.Size != __Size)
                return false;

            // Without CheckSize only the common prefix is compared: a 10-byte and a 4-byte segment
            // are equal when their first 4 bytes match.
            long length = Math.Min(__Size, Other.Size);
            for (long offset = 0; offset < length; offset += int.MaxValue)
            {
                int chunk = (int)Math.Min(length - offset, int.MaxValue);
                if (!new ReadOnlySpan<byte>((byte*)__Data + offset, chunk).SequenceEqual(new ReadOnlySpan<byte>((byte*)Other.Data + offset, chunk)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A deep copy: a new owned segment with the same bytes.
        /// </summary>
        public object Clone()
        {
            Segment copy = new Segment(__Size);
            copy.FillFrom(this, 0, 0, __Size);
            return copy;
        }

        void CheckRange(uint Offset, uint Count)
        {
            // The sum is widened so it cannot wrap. In uint, Offset 4294967295 plus Count 2 would
            // give 1 and pass.
            if ((ulong)Offset + Count > __Size)
                throw new ArgumentOutOfRangeException("Count", "The range [" + Offset + "; " + Count + "] is outside the segment of " + __Size + " bytes");
        }
    }
}
