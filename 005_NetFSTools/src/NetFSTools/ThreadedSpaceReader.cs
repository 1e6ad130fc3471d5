/*
 * Streams an ILinearSpace from start to end in BlockSize pieces on a background thread, using a
 * fixed pool of buffers. ReadProc takes a free buffer, fills it and queues it with its position as
 * ready. The consumer takes it with DequeueReadyBuffer and must return it through
 * EnqueueFreeBuffer, or the reader stalls once the pool is empty. One lock guards both queues, the
 * flags and the position, and PulseAll wakes whichever side waits.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// Reads a linear space block after block in its own thread, into a fixed set of buffers: the reader fills free
	/// buffers and queues them as ready; the consumer takes ready buffers and gives them back.
	/// </summary>
	public class ThreadedSpaceReader
	{
		private const int DEQUEUE_WAIT_MS = 50;

		public class SpaceReaderQueueElement
		{
			public Segment Buffer;
			public ulong SpacePosition;
		}

		public delegate void OnReaderProgressProc(ThreadedSpaceReader Reader, ulong BytesComplete);
		public delegate void OnReaderExceptionProc(ThreadedSpaceReader Reader, ulong Pos, uint ReadSize, Exception InnerException);

		public event OnReaderProgressProc OnReaderProgress;
		public event OnReaderExceptionProc OnReaderException;

		private readonly ILinearSpace __Space;
		private readonly uint __BlockSize;
		private readonly object __Lock = new object();
		private readonly Queue<Segment> __Free = new Queue<Segment>();
		private readonly Queue<SpaceReaderQueueElement> __Ready = new Queue<SpaceReaderQueueElement>();
		/// <summary>
		/// Maps the shorter view queued for the last, partial block back to the full-size buffer it
		/// was cut from.
		/// </summary>
		private readonly Dictionary<Segment, Segment> __PartialViews = new Dictionary<Segment, Segment>();
		private Thread __Thread;
		private bool __Stopping, __Paused, __ReadComplete;
		private ulong __Position;

		public ThreadedSpaceReader(ILinearSpace Space, uint BlockSize, int BufferCount)
		{
			if (Space == null) throw new ArgumentNullException("Space");
			if (BlockSize == 0 || BufferCount < 1) throw new ArgumentOutOfRangeException("BlockSize");
			__Space = Space;
			__BlockSize = BlockSize;
			for (int i = 0; i < BufferCount; i++)
				__Free.Enqueue(new Segment(BlockSize));
		}

		/// <summary>
		/// True when every block was read (or the reader was stopped) and no ready buffer is left.
		/// </summary>
		public bool ReadComplete
		{
			get
			{
				lock (__Lock)
					return __ReadComplete && __Ready.Count == 0;
			}
		}

		public ulong CurrentReaderPosition
		{
			get
			{
				lock (__Lock)
					return __Position;
			}
		}

		public void Start()
		{
			__Thread = new Thread(ReadProc) { IsBackground = true, Name = "Space reader" };
			__Thread.Start();
		}

		public void Stop()
		{
			lock (__Lock)
			{
				__Stopping = true;
				Monitor.PulseAll(__Lock);
			}
			// The join is skipped on the reader thread itself, for example when Stop is called
			// from an event handler, since a thread joining itself would never return.
			if (__Thread != null && __Thread != Thread.CurrentThread)
				__Thread.Join();
		}

		public void Pause()
		{
			lock (__Lock)
				__Paused = true;
		}

		public void Resume()
		{
			lock (__Lock)
			{
				__Paused = false;
				Monitor.PulseAll(__Lock);
			}
		}

		/// <summary>
		/// The next block read, or null when none is ready within a short wait.
		/// </summary>
		public SpaceReaderQueueElement DequeueReadyBuffer()
		{
			lock (__Lock)
			{
				// Waits at most 50 ms and is woken early by a queued block or the end, so callers
				// poll and use ReadComplete to tell the end from a pause.
				if (__Ready.Count == 0 && !__ReadComplete)
					Monitor.Wait(__Lock, DEQUEUE_WAIT_MS);
				return __Ready.Count > 0 ? __Ready.Dequeue() : null;
			}
		}

		public void EnqueueFreeBuffer(Segment Buffer)
		{
			lock (__Lock)
			{
				Segment whole;
				if (__PartialViews.TryGetValue(Buffer, out whole))
				{
					__PartialViews.Remove(Buffer);
					Buffer = whole;
				}
				__Free.Enqueue(Buffer);
				Monitor.PulseAll(__Lock);
			}
		}

		private void ReadProc()
		{
			ulong size = __Space.Size;
			ulong position = 0;
			try
			{
				while (position < size)
				{
					Segment buffer;
					lock (__Lock)
					{
						// A paused reader still finishes the block it holds; it stops only here,
						// before taking the next buffer.
						while (!__Stopping && (__Paused || __Free.Count == 0))
							Monitor.Wait(__Lock);
						if (__Stopping)
							return;
						buffer = __Free.Dequeue();
					}

					// Example: a 10,000-byte space with 4096-byte blocks reads 4096 bytes at 0,
					// 4096 at 4096 and 1808 at 8192.
					uint length = (uint)Math.Min(__BlockSize, size - position);
					try
					{
						__Space.ReadData(position, length, buffer);
						Segment data = buffer;
						lock (__Lock)
						{
							if (length < __BlockSize)
							{
								data = new Segment(buffer, 0, length);
								__PartialViews[data] = buffer;
							}
							__Ready.Enqueue(new SpaceReaderQueueElement { Buffer = data, SpacePosition = position });
							Monitor.PulseAll(__Lock);
						}
					}
					catch (Exception e)
					{
						// A failed block hands its buffer back and is reported, then skipped: the
						// position still advances, so no ready element covers that range.
						lock (__Lock)
							__Free.Enqueue(buffer);
						OnReaderExceptionProc handler = OnReaderException;
						if (handler != null)
							handler(this, position, length, e);
					}

					position += length;
					lock (__Lock)
						__Position = position;
					OnReaderProgressProc progress = OnReaderProgress;
					if (progress != null)
						progress(this, position);
				}
			}
			finally
			{
				// Set on every exit, including Stop, so ReadComplete turns true once the ready
				// queue drains.
				lock (__Lock)
				{
					__ReadComplete = true;
					Monitor.PulseAll(__Lock);
				}
			}
		}
	}
}
