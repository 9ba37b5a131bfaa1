/*
 * Preprocess parameters that raise property-change notifications and hold a list of per-channel
 * parameters.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Rendario.Applications.Common
{
	public interface IMultiChannelPreprocessParameters : Pyramid.IPreprocessParameters, INotifyPropertyChanged
	{
		IList<IChannelPreprocessParameters> Channels { get; }
	}
}
