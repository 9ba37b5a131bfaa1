// Stand-in for the maker's Rendario.Common.Cache library, which cannot be had: a small
// reference-counted owner of a disposable resource, with only the members this library calls.
using System;

namespace Rendario.Common.Cache
{
	/// <summary>
	/// Owns a resource through counted references; the constructor holds the first reference, and
	/// the resource is disposed when the last reference is released.
	/// </summary>
	public class SharedDisposable<T> : IDisposable
		where T : class, IDisposable
	{
		private readonly object syncObject = new object();
		private int references = 1;
		private bool ownerReleased;

		public SharedDisposable(T resource, Guid id)
		{
			Resource = resource;
		}

		public T Resource { get; private set; }

		public Reference<T> AddReference()
		{
			lock (syncObject)
			{
				++references;
			}
			return new Reference<T>(this);
		}

		public int GetNumReferences()
		{
			lock (syncObject)
			{
				return references;
			}
		}

		/// <summary>
		/// Releases the owner's reference, once.
		/// </summary>
		public void Dispose()
		{
			lock (syncObject)
			{
				if (ownerReleased)
				{
					return;
				}
				ownerReleased = true;
			}
			Release();
		}

		internal void Release()
		{
			bool last;
			lock (syncObject)
			{
				last = --references == 0;
			}
			if (last)
			{
				Resource.Dispose();
			}
		}
	}

	/// <summary>
	/// One counted handle on a shared resource; Dispose releases this handle, once.
	/// </summary>
	public class Reference<T> : IDisposable
		where T : class, IDisposable
	{
		private SharedDisposable<T> owner;

		internal Reference(SharedDisposable<T> owner)
		{
			this.owner = owner;
			Resource = owner.Resource;
		}

		public T Resource { get; private set; }

		public void Dispose()
		{
			var released = System.Threading.Interlocked.Exchange(ref owner, null);
			if (released != null)
			{
				released.Release();
			}
		}
	}
}
