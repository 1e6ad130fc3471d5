/*
 * Stores items in a list of fixed-size arrays, adding a new array whenever the last one fills, so
 * growing never copies stored items. Items are only appended, and each AddItem returns the item's
 * index, which stays valid. The index splits into array number and position: with a block size of
 * 100, index 250 is item 50 of array 2. Serialization saves the arrays and counters, and
 * deserialization makes the last array the active one again so appends go on where they stopped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NetFSTools
{
	[Serializable()]
	public class PooledStorage<CLS> : ISerializable
	{
		private uint                     __PoolBlockSize;
		private List<CLS[]>              __PoolItems;
		private int                      __ItemsCount;
		private CLS[]                    __ActiveBlock;
		private int                      __ActiveBlockItemCount;

		public PooledStorage(uint PoolBlockSize)
		{
			__PoolBlockSize = PoolBlockSize;
			__ItemsCount = 0;
			__PoolItems = new List<CLS[]>();
			// The first block exists from the start, so the active block is never null.
			__ActiveBlock =  new CLS[__PoolBlockSize];
			__PoolItems.Add(__ActiveBlock);
			__ActiveBlockItemCount = 0;
		}

		public int AddItem(CLS Item)
		{
			// A full active block is replaced by a fresh one; the old block stays in the list
			// unchanged.
			if (__ActiveBlockItemCount >= __PoolBlockSize)
			{
				__ActiveBlock = new CLS[__PoolBlockSize];
				__PoolItems.Add(__ActiveBlock);
				__ActiveBlockItemCount = 0;
			}

			__ActiveBlock[__ActiveBlockItemCount++] = Item;
			__ItemsCount ++;

			return __ItemsCount -1;
		}

		public CLS this[int index]
		{
			get
			{
				// Indexes at or beyond Count throw even when the slot exists in a block, because
				// only filled slots count.
				if (index < __ItemsCount)
				{
					int poolIdx = (int)(index / __PoolBlockSize);
					int kItemIdx = (int)(index % __PoolBlockSize);
					return __PoolItems[poolIdx][kItemIdx];
				}

				throw new IndexOutOfRangeException();
			}
			set
			{
				if (index < __ItemsCount)
				{
					int poolIdx = (int)(index / __PoolBlockSize);
					int kItemIdx = (int)(index % __PoolBlockSize);
					__PoolItems[poolIdx][kItemIdx] = value;
				}
				else
				{
					throw new IndexOutOfRangeException();
				}
			}
		}

		public int Count
		{
			get
			{
				return __ItemsCount;
			}
		}

		public IEnumerable<CLS> EnumItems()
		{
			for (int i = 0; i < __ItemsCount; i++)
			{
				yield return this[i];
			}
		}

		#region ISerializable Members

		public PooledStorage(SerializationInfo information, StreamingContext context)
		{
			__PoolItems = (List<CLS[]>)(information.GetValue("items", typeof(List<CLS[]>)));
			__PoolBlockSize = information.GetUInt32("blksz");
			__ItemsCount = information.GetInt32("count");
			__ActiveBlockItemCount = information.GetInt32("actsz");
			// Adding always happens in the last block, so it is restored as the active block.
			__ActiveBlock = __PoolItems[__PoolItems.Count - 1];
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("blksz", __PoolBlockSize);
			info.AddValue("items", __PoolItems);
			info.AddValue("count", __ItemsCount);
			info.AddValue("actsz", __ActiveBlockItemCount);
		}

		#endregion
	}
}
