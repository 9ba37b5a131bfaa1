/*
 * Exposes a busy flag and an event raised when it changes.
 */
using System;

namespace Rendario.Applications.Common
{
	public interface IBusy
	{
		bool IsBusy { get; }
		event EventHandler<EventArgs<bool>> IsBusyChanged;
	}

}
