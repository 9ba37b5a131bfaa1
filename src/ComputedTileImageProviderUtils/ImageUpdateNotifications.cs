/*
 * Collects tile render requests and reports them in batches through a callback, passing a null
 * image with each tile's level, column and row. BeginRequestTimer starts the batch clock, Add
 * queues a request and flushes once the clock has run past the maximum delay, and Flush reports
 * each still-current tile once and then empties the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.Common.ComputedTileImageProviderUtils
{
    public class ImageUpdateNotifications
    {
        #region OnQueuedImageLoaded delegate

        public delegate void OnQueuedImageLoaded(Image image, int level, int column, int row);
        #endregion

        #region fields

        private readonly OnQueuedImageLoaded queuedImageLoadedCallback;
        private readonly IList<ITileRenderRequest> notificationQueue = new List<ITileRenderRequest>();
        private readonly Stopwatch notificationDelayTimer = new Stopwatch();
        private readonly TimeSpan maximumNotificationDelayTime;
        #endregion

        #region constructor

        public ImageUpdateNotifications(OnQueuedImageLoaded queuedImageLoadedCallback, TimeSpan maximumNotificationDelayTime)
        {
            this.queuedImageLoadedCallback = queuedImageLoadedCallback;
            this.maximumNotificationDelayTime = maximumNotificationDelayTime;
        }
        #endregion

        #region methods

        public void BeginRequestTimer()
        {
            // Restarting only while the queue is empty times a batch from its first request; Flush
            // leaves the clock running, so it restarts on the first call after a flush.
            if (!notificationQueue.Any())
                this.notificationDelayTimer.Restart();
        }

        public void Add(ITileRenderRequest request)
        {
            this.notificationQueue.Add(request);
            if (this.notificationDelayTimer.Elapsed > this.maximumNotificationDelayTime)
                this.Flush();
        }

        public void Flush()
        {
            // Distinct compares the anonymous level, column and row triples by value, so two
            // current requests for one tile give a single callback; stale requests are dropped by
            // the Clear below.
            var requestsToNotify = notificationQueue.Where(r => r.StillCurrent)
                .Select(request => new {request.Level, request.Column, request.Row}).Distinct();

            foreach (var request in requestsToNotify)
                this.queuedImageLoadedCallback(null, request.Level, request.Column, request.Row);

            notificationQueue.Clear();
        }
        #endregion
    }
}
