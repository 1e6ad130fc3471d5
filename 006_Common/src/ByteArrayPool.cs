/*
 * Keeps freed byte arrays in one concurrent bag per length, shared through the single Instance, so
 * any thread can hand an array back with Free and get it again from Allocate.
 */
using System.Collections.Concurrent;

namespace Common
{
    /// <summary>
    /// Reuses large byte arrays: Free keeps an array for the next Allocate of the same length.
    /// </summary>
    public class ByteArrayPool
    {
        const int MAX_KEPT_PER_LENGTH = 8;

        static readonly ByteArrayPool __Instance = new ByteArrayPool();

        readonly ConcurrentDictionary<int, ConcurrentBag<byte[]>> __Free = new ConcurrentDictionary<int, ConcurrentBag<byte[]>>();

        public static ByteArrayPool Instance
        {
            get { return __Instance; }
        }

        public byte[] Allocate(int Length)
        {
            ConcurrentBag<byte[]> bag;
            byte[] array;
            // A length never freed, or whose bag is empty, gets a fresh zeroed array; a reused
            // array still holds whatever its last user wrote.
            if (__Free.TryGetValue(Length, out bag) && bag.TryTake(out array))
                return array;
            return new byte[Length];
        }

        public void Free(byte[] Array)
        {
            if (Array == null)
                return;
            ConcurrentBag<byte[]> bag = __Free.GetOrAdd(Array.Length, delegate { return new ConcurrentBag<byte[]>(); });
            // Once a length holds eight arrays, further freed arrays of that length are not kept
            // and are left to the garbage collector.
            if (bag.Count < MAX_KEPT_PER_LENGTH)
                bag.Add(Array);
        }
    }
}
