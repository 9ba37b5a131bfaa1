/*
 * Blends a sequence of input images into a caller-supplied output bitmap.
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Common;

namespace Rendario.Applications.Common
{
    public interface IMultiChannelCorrelatorEx
    {
        void Run(IEnumerable<ImageToBlend> inputImages, Bitmap output);
    }
}
