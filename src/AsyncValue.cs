/*
 * Holds a single value that one thread sets and others read or wait for. SetValue stores the value
 * under a lock, then signals a manual-reset event, then raises ValueChanged. GetValue throws until
 * a value has been set, TryGetValue returns false instead, and WaitForValue blocks on the event
 * until the first SetValue.
 */
using System;
using System.Threading;

namespace Rendario.Applications.Common
{
    public class AsyncValue<T>
    {
        private object syncObject = new object();
        private bool internalValueSet;
        private T internalValue;
        private ManualResetEvent valueEvent = new ManualResetEvent(false);

        public AsyncValue()
        {
        }

        public void SetValue(T v)
        {
            lock (syncObject)
            {
                internalValue = v;
                internalValueSet = true;
            }

            // The event is set after the lock is released and is never reset, so every pending and
            // later WaitForValue call returns at once. ValueChanged is raised on the setting
            // thread for every call, including calls that overwrite an earlier value.
            valueEvent.Set();
            OnValueChanged();
        }

        public T GetValue()
        {
            lock (syncObject)
            {
                if (internalValueSet)
                {
                    return internalValue;
                }
            }

            throw new Exception("The value has not been set");
        }

        public bool TryGetValue(ref T v)
        {
            lock (syncObject)
            {
                if (internalValueSet)
                {
                    v = internalValue;
                    return true;
                }
            }

            return false;
        }

        public T WaitForValue()
        {
            valueEvent.WaitOne();

            return internalValue;
        }

        public event EventHandler ValueChanged;
        private void OnValueChanged()
        {
            EventHandler handler = ValueChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
