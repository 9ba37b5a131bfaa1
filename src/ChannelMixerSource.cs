/*
 * Groups a bitmap with three settings, an additive flag, visibility and opacity, as plain
 * auto-properties with no checks; Opacity starts at 0 and the flags at false until set.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Controls;

namespace Rendario.Applications.Common
{
    public class ChannelMixerSource
    {
        public BitmapSource BitmapSource
        {
            get;
            set;
        }

        public bool Additive
        {
            get;
            set;
        }

        public bool IsVisible
        {
            get;
            set;
        }

        public double Opacity
        {
            get;
            set;
        }

    }
}
