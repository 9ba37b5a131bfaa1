/*
 * Blends up to four single-channel bitmaps into one colored bitmap with WPF pixel shaders, all run
 * on one dedicated STA worker thread. CreateMultiChannel queues a request under a key and blocks
 * until the worker signals that request finished; a request whose key is still queued joins the
 * queued one. The worker creates its WriteableBitmap buffers and shaders once, then for each
 * request colors every 8- or 16-bit channel with its correlation shader, hands all channels to the
 * shared mixer and copies the mixed output into the request's bitmap. Buffers, shaders and mixer
 * are reused across requests and only the worker touches them, one request at a time.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common.Utils;
using Rendario.Logging;
using Size = System.Drawing.Size;
using Color = System.Windows.Media.Color;

namespace Rendario.Applications.Common
{
    public class MultiChannelCorrelator : IMultiChannelCorrelator, IDisposable
	{
		#region Inner Classes

		/// <summary>
		/// The item sent to the worker thread to do the work
		/// </summary>
		class ImageRequest : Queue<object, ImageRequest>.IQueueItem
		{
			/// <summary>
			/// Requests with equal keys are merged while one of them is still waiting in the queue.
			/// </summary>
			public object Key { get; private set; }
			public bool InProgress { get; set; }
			public bool Success { get; set; }
			/// <summary>
			/// Set by the worker when the request is done, whether or not blending succeeded; every
			/// caller waiting on this request blocks on it.
			/// </summary>
			public ManualResetEvent Finished { get; private set; }

			public ChannelImageRecord[] ChannelRecords { get; private set; }
			public MultiChannelPreprocessParameters MultiParams { get; private set; }
			public Bitmap Result { get; set; }

			public ImageRequest(object key, ChannelImageRecord[] channelRecords, MultiChannelPreprocessParameters multiParams, Bitmap result)
			{
				Key = key;
				InProgress = false;
				Success = false;
				ChannelRecords = channelRecords;
				MultiParams = multiParams;
				Result = result;
				Finished = new ManualResetEvent(false);
			}
		}
	    #endregion

        #region Constants
        
		/// <summary>
		/// The pixel shaders we use can only blend 4 channels at a time
		/// </summary>
		public const int MaxChannelsPixelShadersCanBlend = 4;
		#endregion

		#region Members

		static private object syncObj = new object();
		static MultiChannelCorrelator instance = null;

		/// <summary>
        /// Gets the <see cref="MultiChannelCorrelator"/> instance.
        /// </summary>
		public static MultiChannelCorrelator Instance
		{
			get
			{
				// Built under syncObj, so concurrent first calls share one instance for 1024 by
				// 1024 images.
				lock (syncObj)
				{
					if (instance == null)
					{
						instance = new MultiChannelCorrelator(new Size(1024, 1024));
					}
					return instance;
				}
			}
		}
		/// <summary>
		/// Every channel bitmap and result bitmap must have exactly this size, and all worker
		/// buffers and shaders are created at it.
		/// </summary>
		Size imageSize;

		ChannelMixerShader mixer;
		ChannelCorrelationShader[] channelShaders;
		/// <summary>
		/// One Pbgra32 and one Gray8 buffer per channel slot, created on the worker thread and
		/// overwritten by each request.
		/// </summary>
		WriteableBitmap[] writeableBitmaps32b;
		WriteableBitmap[] writeableBitmaps8b;

		Queue<object, ImageRequest> imageRequestQueue;

        /// <summary>
        /// Pairs a channel bitmap with its original pixel depth, which picks the buffer it is
        /// loaded into and whether a correlation shader colors it.
        /// </summary>
        public class ChannelImageRecord
        {
            System.Drawing.Bitmap bitmap;
            public System.Drawing.Bitmap Bitmap
            {
                get { return bitmap; }
            }
            public int OriginalPixelDepth { get; private set; }

            public ChannelImageRecord(System.Drawing.Bitmap bitmap, int originalPixelDepth)
            {
                this.bitmap = bitmap;
                this.OriginalPixelDepth = originalPixelDepth;
            }
        }
		// threading
		ManualResetEvent quitWorkerThreads;
		Thread imageThread;
		/// <summary>
		/// Appended to worker thread names so successive instances get distinct names.
		/// </summary>
		static int threadNameId;

		bool useTrueAdditiveOpaqueBlending;		// if you want to use the true ImageBlenderWPF call with renormalization
		bool runGCAfterBlending;		// do GC after this gets called #6160
		
		#endregion

        /// <summary>
        /// Uses ordinary blending and forces a garbage collection after each blend.
        /// </summary>
        public MultiChannelCorrelator(System.Drawing.Size imageSize)
            : this(imageSize, false, true)
        {
        }

        /// <summary>
        /// Makes a multichannelcorrelator
        /// </summary>
        /// <param name="imageSize">The size of the images this class accepts</param>
        /// <param name="useTrueAdditiveOpaqueBlending"> Real additive blending.  (for use in some high data applications)</param>
        /// <param name="runGCAfterBlending"></param>
        public MultiChannelCorrelator(System.Drawing.Size imageSize, bool useTrueAdditiveOpaqueBlending, bool runGCAfterBlending)
        {
            this.imageSize = imageSize;
            this.useTrueAdditiveOpaqueBlending = useTrueAdditiveOpaqueBlending;
            this.runGCAfterBlending = runGCAfterBlending;
            Initialize();
        }

		void Initialize()
		{
			quitWorkerThreads = new ManualResetEvent(false);

			imageRequestQueue = new Queue<object, ImageRequest>();

			imageThread = new Thread(ImageThread) { Name = "MultiChannelCorrelator_ImageLoadThread" + threadNameId, IsBackground = true };
			// WPF bitmaps and shaders need an STA thread; since ThreadInitialize creates them on
			// this thread, only this thread uses them.
			imageThread.SetApartmentState(ApartmentState.STA);
			imageThread.Start();

			threadNameId++;
		}

		public bool CreateMultiChannel(object imageRequestKey, MultiChannelCorrelator.ChannelImageRecord[] channelRecords, MultiChannelPreprocessParameters multiParams, System.Drawing.Bitmap result)
		{
			// Preconditions: at most four channels, every channel bitmap and the result at
			// imageSize, and one parameter entry per channel.
			Trace.Assert(channelRecords.Length <= MaxChannelsPixelShadersCanBlend);
			Trace.Assert(channelRecords.All(image => image.Bitmap.Size == imageSize));
			Trace.Assert(multiParams.Channels.Count == channelRecords.Length);
			Trace.Assert(result.Size == imageSize);

            ImageRequest request = new ImageRequest(imageRequestKey, channelRecords, multiParams, result); 

			ImageRequest first;
            lock (imageRequestQueue)
            {
                // If a request with this key is still queued, this call waits on that one instead
                // and returns its outcome, with the pixels written to the bitmap given with the
                // queued request. A request already taken by the worker is no longer found, so an
                // equal key then queues anew.
                first = imageRequestQueue.Get( request.Key );
                if (null == first)
                {
                    imageRequestQueue.Push(request);
                }
                else
                {
                    request = first;
                }
            }

			// Blocks the caller until the worker has run the request; Success stays false if
			// blending threw.
			request.Finished.WaitOne();
            return request.Success;
		}

		private void ThreadInitialize()
		{
			writeableBitmaps32b = new WriteableBitmap[MaxChannelsPixelShadersCanBlend];
            writeableBitmaps8b = new WriteableBitmap[MaxChannelsPixelShadersCanBlend];
			channelShaders = new ChannelCorrelationShader[MaxChannelsPixelShadersCanBlend];
			for (int i = 0; i < MaxChannelsPixelShadersCanBlend; i++)
			{
                writeableBitmaps32b[i] = new WriteableBitmap(imageSize.Width, imageSize.Height, 96, 96, PixelFormats.Pbgra32, null);
                writeableBitmaps8b[i] = new WriteableBitmap(imageSize.Width, imageSize.Height, 96, 96, PixelFormats.Gray8, null);
                
				channelShaders[i] = new ChannelCorrelationShader(imageSize.Width, imageSize.Height, 96, 96);
			}
			mixer = new ChannelMixerShader(imageSize.Width, imageSize.Height,96, 96, useTrueAdditiveOpaqueBlending);
		}

		private void ImageThread()
		{
			bool quit = false;

			ThreadInitialize();

			while (!quit)
			{
				// Index 0 is the quit event and index 1 the queue's not-empty handle; WaitAny
				// reports the lowest signaled index, so quit wins when both are set.
				switch (WaitHandle.WaitAny(new WaitHandle[] { quitWorkerThreads, imageRequestQueue.QueueNotEmpty }))
				{
					case 0:
						{
							quit = true;
							break;
						}
					case 1:
						{
							ImageRequest request;
							// Drains the queue one request at a time, taking each under the queue
							// lock but blending outside it so callers can keep queuing, and stops
							// when the queue is empty or quit is set.
							do
							{
								lock (this.imageRequestQueue)
								{
									request = this.imageRequestQueue.GetFirst();
									if (request != null)
									{
										this.imageRequestQueue.Remove(request);
										request.InProgress = true;
									}
								}

								if (request != null)
								{
									try
									{
										PutChannelsTogether(request.ChannelRecords, request.MultiParams, request.Result);
										request.Success = true;
									}
									catch (System.Exception e)
									{
										// A failure is logged and leaves Success false; the
										// finally block still sets Finished, so the waiting caller
										// is released.
										Log.WriteException("Exception while putting channels together", "Developer2", "MultiChannelCorrelator", e);
									}
									finally
									{
										request.InProgress = false;
										request.Finished.Set();
									}
								}

								quit = quitWorkerThreads.WaitOne(0);
							}
							while (request != null && !quit);
							break;
						}
					default:
						throw new System.InvalidOperationException();
				}

			}

		}

		/// <summary>
		/// 8-bit channels load into their slot's Gray8 buffer and 16- or 32-bit channels into its
		/// Pbgra32 buffer; other depths throw, which fails the whole request.
		/// </summary>
		private WriteableBitmap GetWriteableBitmapForBPP( int bpp, int channel )
		{
		    switch (bpp)
		    {
                case 8:
                    return writeableBitmaps8b[channel];
                case 16:
                case 32:
                    return writeableBitmaps32b[channel];
                default:
                    throw new System.NotSupportedException(String.Format("PixelDepth {0} is not supported.", bpp));
		    }
		}

        // do the real work here
        private void PutChannelsTogether(MultiChannelCorrelator.ChannelImageRecord[] channelRecords, MultiChannelPreprocessParameters multiParams, Bitmap result)
        {
            // Slot colors used when a channel has no ChannelParameters.
            Color[] mainColors = new Color[MaxChannelsPixelShadersCanBlend] { Colors.Red, Colors.Green, Colors.Blue, Colors.Yellow };
            BitmapSource[] outputs = new BitmapSource[channelRecords.Length];

            int n = channelRecords.Length;
            if (n > MaxChannelsPixelShadersCanBlend)
                n = MaxChannelsPixelShadersCanBlend;

            for (int i = 0; i < n; i++)
            {
                ChannelParameters channelParameters = null;
                if(multiParams != null)
                    channelParameters = multiParams.Channels[i] as ChannelParameters;

                BitmapSource bitmapSource;
                // Holding the source bitmap's lock during the copy keeps other code that locks the
                // same object out meanwhile; the slot's buffer is overwritten here.
                lock (channelRecords[i].Bitmap)
                { 
                    WriteableBitmap bitmap = this.GetWriteableBitmapForBPP(channelRecords[i].OriginalPixelDepth, i);
                    // Loads the bitmap into the WriteableBitmap pixel array (and into the display, since that's a BitmapSource)
                    channelRecords[i].Bitmap.CopyToBitmapSource(bitmap);
                    bitmapSource = bitmap;
                }


                // Only 8- and 16-bit channels go through the correlation shader; 32-bit channels
                // are passed to the mixer as loaded.
                if (channelRecords[i].OriginalPixelDepth == 8 || channelRecords[i].OriginalPixelDepth == 16)
                {
                    ChannelCorrelationShader shader = channelShaders[i];
                    shader.Source = bitmapSource;
                    // Default values - someone ought to check caller
                    if (channelParameters != null)
                    {
                        shader.MainColor = channelParameters.Color;
                        shader.PixelMin = channelParameters.PixelMin;
                        shader.PixelMax = channelParameters.PixelMax;
                        shader.Gamma = channelParameters.Gamma;
                        shader.IsInverted = channelParameters.IsInverted;
                        shader.ZeroIsTransparent = channelParameters.ZeroIsTransparent;
                        shader.IsAdditive = channelParameters.IsAdditive;
                    }
                    else
                    {
                        // Without parameters a channel gets its slot color and the full 0 to 1
                        // range, so slot 2 is blue; gamma, inversion and the other flags keep
                        // whatever the shader held from earlier runs.
                        shader.MainColor = mainColors[i % MaxChannelsPixelShadersCanBlend];
                        shader.PixelMin = 0.0;
                        shader.PixelMax = 1.0;
                    }

                    // Clearing first keeps color maps from an earlier request off this channel.
                    shader.ColorMaps.Clear();
                    if (channelParameters != null)
                        for (int clrMapIdx = 0; clrMapIdx < channelParameters.ColorMaps.Count; ++clrMapIdx)
                            shader.ColorMaps.Add(channelParameters.ColorMaps[clrMapIdx]);

                    shader.Run();
                    outputs[i] = shader.Output;
                }
                else
                {
                    outputs[i] = bitmapSource;
                }
            }

            // Second pass: each channel output becomes a mixer source; without parameters it is
            // visible, non-additive and fully opaque.
            for (int i = 0; i < n; i++)
            {
                ChannelParameters channelParameters = null;
                if (multiParams != null)
                    channelParameters = multiParams.Channels[i] as ChannelParameters;

                ChannelMixerSource source = new ChannelMixerSource();
                source.BitmapSource = outputs[i];
                if (channelParameters != null)
                {
                    source.IsVisible = channelParameters.IsVisible;
                    source.Additive = channelParameters.IsAdditive;
                    source.Opacity = channelParameters.Opacity;
                }
                else
                {
                    source.IsVisible = true;
                    source.Additive = false;
                    source.Opacity = 1.0;
                }

                this.mixer.Sources.Add(source);
            }

            // Sources are cleared after each run, even a failed one, because the mixer is reused
            // across requests.
            try
            {
                mixer.Run();
            }
            finally
            {
                mixer.Sources.Clear();
            }

            // Writes the mixed image into the request's bitmap, which the size precondition makes
            // the same size as the mixer output.
            mixer.Output.CopyToBitmap(result);
			if (runGCAfterBlending)
				GC.Collect();
        }

		/// <summary>
		/// Ends the worker thread; its buffers and shaders go with this instance.
		/// </summary>
		public void Dispose()
		{
			// Signals the worker to stop; it finishes the request in hand, then exits without
			// taking further requests.
			quitWorkerThreads.Set();
		}
	}
}
