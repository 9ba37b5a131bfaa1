namespace Rendario.Applications.Common.Pyramid
{
	/// <summary>
	/// Where a tile can be had from. The disk-backed and the computed providers name the same
	/// three states in their own words.
	/// </summary>
	public enum ImageCacheState
	{
		/// <summary>Neither cached nor on disk.</summary>
		Uncached,
		NotAvailable = Uncached,
		/// <summary>Not cached, but its file or source files are on disk.</summary>
		FileExists,
		FilesExist = FileExists,
		/// <summary>Ready in memory.</summary>
		Cached,
		CachedComplete = Cached
	}
}
