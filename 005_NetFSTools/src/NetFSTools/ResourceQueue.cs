/*
 * A bounded blocking queue: __EnqueueSemaphore counts free slots and __DequeueSemaphore counts
 * queued items. With capacity 2, a third Enqueue blocks until a Dequeue frees a slot, and Dequeue
 * blocks while the queue is empty.
 */
namespace NetFSTools
{
	using System;
	using System.Collections.Generic;
	using System.Threading;

	public class ResourceQueue<T>
	{
		Semaphore __EnqueueSemaphore;
		Semaphore __DequeueSemaphore;
		Queue<T>  __RelatedQueue = new Queue<T>();

		public ResourceQueue(UInt32 ResourceCount)
		{
			__EnqueueSemaphore = new Semaphore((Int32)ResourceCount, (Int32)ResourceCount);
			__DequeueSemaphore = new Semaphore(0, (Int32)ResourceCount);
		}

		public Int32 Count
		{
			get { return __RelatedQueue.Count; }
		}
		
		public void	Enqueue(T Resource)
		{
			__EnqueueSemaphore.WaitOne();

			// The lock guards the Queue<T> itself, because the semaphores only bound the counts.
			lock (__RelatedQueue)
			{
				__RelatedQueue.Enqueue(Resource);
			}

			__DequeueSemaphore.Release();
		}

		public T	Dequeue()
		{
			__DequeueSemaphore.WaitOne();

			T result;

			lock (__RelatedQueue)
			{
				result = __RelatedQueue.Dequeue();
			}

			__EnqueueSemaphore.Release();

			return result;
		}
	}
}
