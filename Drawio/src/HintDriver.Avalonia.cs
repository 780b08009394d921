/*
 * Periodically pushes hint text for a subscribed shape. Subscribe stores the shape and callback
 * and starts a timer that first fires after 100 ms and then every 200 ms. Each tick runs Process,
 * which passes a string holding a random number from 1000 to 9998 to the callback. Unsubscribe,
 * also reached through Close, disposes the timer and clears the shape and callback.
 */
using System;
using System.Threading;

namespace Drawio
{
    public class HintDriver
    {
        private Timer _timer;
        private readonly SemaphoreSlim _updateLock = new SemaphoreSlim(initialCount: 1, maxCount: 1);

        Random _random = new Random();
        private volatile bool _updating;
        Shape sh;
        Action<string> updateHint;


        public HintDriver()
        {
        }

        public virtual void Close()
        {
            Unsubscribe();
        }

        public virtual void Subscribe(Shape sh, Action<string> updateHint)
        {
            // Subscribing the same shape again does nothing, so the running timer is kept and the
            // new callback is not stored.
            if(this.sh != sh)
            {
                this.sh = sh;
                this.updateHint = updateHint;
                _timer?.Dispose();
                _timer = new Timer(Process, null, 100, 200);
            }
        }

        public virtual void Unsubscribe()
        {
            if(_timer != null)
            {
                _timer?.Dispose();
                _timer = null;
            }
            sh = null;
            updateHint = null;
        }

        private async void Process(object obj)
        {
            await _updateLock.WaitAsync();
            try
            {
                if (_updating)
                    return;

                _updating = true;

                // Random.Next excludes its upper bound, so the number is always four digits from
                // 1000 to 9998.
                updateHint?.Invoke(string.Format("Random: {0}", _random.Next(1000, 9999)));

                _updating = false;
            }
            finally
            {
                _updateLock.Release();
            }
        }
    }
}
