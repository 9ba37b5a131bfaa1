/*
 * Wraps a stream and, after each Read, raises ProgressChanged with the whole-percent position
 * whenever it has grown past the last reported value; Cancel makes the next Read throw.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace Rendario.Applications.Common
{
    public class ProgressStream : StreamDecorator
    {
        public event ProgressChangedEventHandler ProgressChanged;

        private int lastProgress;
        private bool cancel;

        private object syncObject = new object();

        public ProgressStream(Stream stream)
            : base(stream)
        {
            lastProgress = 0;
            cancel = false;
        }

        public void Cancel()
        {
            lock (syncObject)
            {
                cancel = true;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (syncObject)
            {
                if (cancel)
                {
                    throw new Exception("Cancelled by user");
                }
            }

            var result = base.Read(buffer, offset, count);
            // Position 530 with Length 2048 gives 25.88, which is truncated to 25.
            var absoluteProgress = (int)(Position * 100.0 / Length);

            // Progress only rises, so reading that stays within the same percent or moves back
            // over earlier data raises no event.
            if (absoluteProgress > lastProgress && ProgressChanged != null)
            {
                lastProgress = absoluteProgress;
                ProgressChanged(this, new ProgressChangedEventArgs(lastProgress, null));
            }

            return result;
        }
    }
}
