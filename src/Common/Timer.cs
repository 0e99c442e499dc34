using System;
using System.Collections.Generic;

namespace Elravan.Common
{
    /// <summary>
    /// Calls a callback every given number of seconds, on a thread-pool thread.
    /// </summary>
    public class Timer
    {
        /// <summary>
        /// Keeps every timer alive and lets Create find one made for the same callback.
        /// </summary>
        private static readonly List<Timer> _timers = new List<Timer>();

        private readonly Action _callback;
        private readonly System.Threading.Timer _timer;

        private Timer(float seconds, Action callback)
        {
            _callback = callback;
            var period = TimeSpan.FromSeconds(seconds);
            _timer = new System.Threading.Timer(state => _callback(), null, period, period);
        }

        /// <summary>
        /// Without allowsDuplicates, a callback that already has a timer gets no second one, and
        /// that timer is returned.
        /// </summary>
        public static Timer Create(float seconds, Action callback, bool allowsDuplicates = false)
        {
            lock (_timers)
            {
                if (!allowsDuplicates)
                {
                    var existing = _timers.Find(timer => timer._callback == callback);
                    if (existing != null)
                    {
                        return existing;
                    }
                }

                var created = new Timer(seconds, callback);
                _timers.Add(created);
                return created;
            }
        }
    }
}
