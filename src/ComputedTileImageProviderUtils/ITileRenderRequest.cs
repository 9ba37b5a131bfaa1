/*
 * A tile request by level, column and row, and whether it is still current.
 */
namespace Rendario.Applications.Common
{
	namespace ComputedTileImageProviderUtils
	{
		public interface ITileRenderRequest
		{
			int Level { get; }
			int Column { get; }
			int Row { get; }

			bool StillCurrent { get; }
		}
	}
}
