using System.Collections.Generic;
using System.Threading;

namespace Rendario.Applications.Common.Utils
{
	/// <summary>
	/// Request queue with at most one item per key, readable from either end. Not thread-safe:
	/// callers lock the queue object around each call. QueueNotEmpty is set while the queue holds
	/// an item, so a worker thread can wait on it.
	/// </summary>
	public class Queue<TKey, TItem>
		where TItem : class, Queue<TKey, TItem>.IQueueItem
	{
		public interface IQueueItem
		{
			TKey Key { get; }
		}

		private readonly LinkedList<TItem> items = new LinkedList<TItem>();
		private readonly Dictionary<TKey, LinkedListNode<TItem>> nodes = new Dictionary<TKey, LinkedListNode<TItem>>();
		private readonly ManualResetEvent queueNotEmpty = new ManualResetEvent(false);

		public WaitHandle QueueNotEmpty
		{
			get { return queueNotEmpty; }
		}

		public int Count
		{
			get { return items.Count; }
		}

		/// <summary>
		/// Adds the item as the newest one.
		/// </summary>
		public void Push(TItem item)
		{
			nodes.Add(item.Key, items.AddLast(item));
			queueNotEmpty.Set();
		}

		/// <summary>
		/// Returns the queued item with this key, or null.
		/// </summary>
		public TItem Get(TKey key)
		{
			LinkedListNode<TItem> node;
			return nodes.TryGetValue(key, out node) ? node.Value : null;
		}

		/// <summary>
		/// Returns the oldest item, or null when the queue is empty.
		/// </summary>
		public TItem GetFirst()
		{
			return items.Count > 0 ? items.First.Value : null;
		}

		/// <summary>
		/// Returns the newest item, or null when the queue is empty.
		/// </summary>
		public TItem GetLast()
		{
			return items.Count > 0 ? items.Last.Value : null;
		}

		public void Remove(TItem item)
		{
			LinkedListNode<TItem> node;
			if (nodes.TryGetValue(item.Key, out node) && node.Value == item)
			{
				nodes.Remove(item.Key);
				items.Remove(node);
				if (items.Count == 0)
				{
					queueNotEmpty.Reset();
				}
			}
		}
	}
}
