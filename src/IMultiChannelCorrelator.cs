/*
 * Combines per-channel image records and multichannel preprocess parameters, under a request key,
 * into a caller-supplied result bitmap, returning a bool.
 */
using System.Drawing.Imaging;
using System.Drawing;
using Rendario.Common;
using Rendario.Applications.Common;

namespace Rendario.Applications.Common
{
	public interface IMultiChannelCorrelator
	{
		bool CreateMultiChannel(object imageRequestKey, MultiChannelCorrelator.ChannelImageRecord[] channelRecords, MultiChannelPreprocessParameters multiParams, Bitmap result);
	}
}
