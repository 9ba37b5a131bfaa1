using System.ComponentModel;

namespace Rendario.Applications.Common.Pyramid
{
	/// <summary>
	/// Display settings a tile provider applies; any change is announced through PropertyChanged.
	/// </summary>
	public interface IPreprocessParameters : INotifyPropertyChanged
	{
	}
}
