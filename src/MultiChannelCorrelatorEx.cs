/*
 * Blends any number of images into one bitmap by handing them to an IMultiChannelCorrelator in
 * batches no larger than MultiChannelCorrelator.MaxChannelsPixelShadersCanBlend. Run works through
 * the queue one batch at a time. Each intermediate result goes back in as the first channel of the
 * next batch, so later batches take one fewer new image. Only the final batch renders into the
 * caller's bitmap. RenderMineralBatch turns a batch into channel records plus per-channel
 * parameters and passes both to the correlator with a fresh id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Linq;

namespace Rendario.Applications.Common
{
    public class MultiChannelCorrelatorEx : IMultiChannelCorrelatorEx
    {
        private readonly IMultiChannelCorrelator _multiChannelCorrelator;

        public MultiChannelCorrelatorEx(IMultiChannelCorrelator multiChannelCorrelator)
        {
            _multiChannelCorrelator = multiChannelCorrelator;
        }

        /// <summary>
        /// With an empty sequence the loop never runs and output is left untouched. Worked case
        /// with a limit of 4 and 9 inputs: batch one takes inputs 1-4. Batch two takes the carried
        /// result plus inputs 5-7. Batch three takes the carried result plus inputs 8-9 and renders
        /// into output.
        /// </summary>
        public void Run(IEnumerable<ImageToBlend> inputImages, Bitmap output)
        {
            Queue<ImageToBlend> inputs = new Queue<ImageToBlend>(inputImages);
            List<ImageToBlend> renderBatch = new List<ImageToBlend>();
            Bitmap lastOutput = null;
            Bitmap nextOutput = null;
            try
            {
                // Loop through images, max of 4 per run
                while (inputs.Any())
                {
                    // The carried result is added at 32 bits, visible and additive, so the earlier
                    // sum is added onto the new channels rather than replacing them.
                    if (lastOutput != null)
                    {
                        renderBatch.Add(new ImageToBlend(lastOutput, 32, new ChannelParameters{IsVisible=true, IsAdditive=true}));
                    }

                    while(renderBatch.Count < MultiChannelCorrelator.MaxChannelsPixelShadersCanBlend && inputs.Any())
                    {
                        renderBatch.Add(inputs.Dequeue());
                    }

                    bool lastLoop = !inputs.Any();
                    if (lastLoop)
                    {
                        RenderMineralBatch(renderBatch, output); 
                    }
                    else
                    {
                        // Swap leaves nextOutput null once, so a second bitmap is allocated on the
                        // second intermediate pass. After that the two bitmaps alternate, one
                        // holding the carried input while the other receives the render. Both
                        // match output's size and pixel format.
                        if (nextOutput == null)
                        {
                            nextOutput = new Bitmap(output.Width, output.Height, output.PixelFormat);
                        }
                        RenderMineralBatch(renderBatch, nextOutput);
                        Swap(ref lastOutput, ref nextOutput);
                    }
                    // Clearing here lets the next pass start with the carried result at index 0.
                    renderBatch.Clear();
                }
            }
            finally
            {
                // Disposes the intermediates on both normal exit and failure; output itself
                // belongs to the caller and is not disposed.
                if (lastOutput != null)
                {
                    lastOutput.Dispose();
                }
                if (nextOutput != null)
                {
                    nextOutput.Dispose();
                }
            }
        }

        private static void Swap<T>(ref T object1, ref T object2)
        {
            T temp = object1;
            object1 = object2;
            object2 = temp;
        }

        private void RenderMineralBatch(IList<ImageToBlend> inputImages, Bitmap output)
        {
            Trace.Assert(inputImages.Count <= MultiChannelCorrelator.MaxChannelsPixelShadersCanBlend);

            MultiChannelCorrelator.ChannelImageRecord[] inputs = 
                inputImages.Select(ConvertToChannelImageRecord).ToArray();

            MultiChannelPreprocessParameters preProcessParams = 
                new MultiChannelPreprocessParameters(inputs.Length);

            // Channel i's parameters line up with record i because both come from the same list in
            // the same order.
            for (int i = 0; i < inputs.Length; ++i)
            {
                ((ChannelParameters)preProcessParams.Channels[i]).CopyFrom(inputImages[i].BlendParameters);
            }

            Guid id = Guid.NewGuid();

            _multiChannelCorrelator.CreateMultiChannel(id, inputs, preProcessParams, output);
        }

        private static MultiChannelCorrelator.ChannelImageRecord ConvertToChannelImageRecord(ImageToBlend input)
        {
            return new MultiChannelCorrelator.ChannelImageRecord(input.Image, input.OriginalPixelDepth);
        }
    }
}
