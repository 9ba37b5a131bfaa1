namespace Rendario.Applications.Common
{
	/// <summary>
	/// The display settings of one channel of a multi-channel image.
	/// </summary>
	public interface IChannelPreprocessParameters
	{
	}
}
