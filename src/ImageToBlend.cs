/*
 * Bundles a bitmap with its original pixel depth and its channel blend parameters; all three are
 * set once by the constructor and read-only afterwards.
 */
namespace Rendario.Applications.Common
{
    public class ImageToBlend
    {
        public System.Drawing.Bitmap Image { get; private set; }
        public int OriginalPixelDepth { get; private set; }
        public ChannelParameters BlendParameters { get; private set; }

        public ImageToBlend(System.Drawing.Bitmap image, int originalPixelDepth, ChannelParameters blendParameters)
        {
            Image = image;
            BlendParameters = blendParameters;
            OriginalPixelDepth = originalPixelDepth;
        }
    }
}
