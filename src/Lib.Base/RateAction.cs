using System;

namespace Lib.Base {
    /// <summary>
    /// Runs at most one posted action per interval. An action posted within the interval waits,
    /// replacing any that waited before it; Dispose runs the one still waiting.
    /// </summary>
    public sealed class RateAction : IDisposable {
        private readonly object _lock = new object();
        private readonly TimeSpan _interval;
        private DateTime _last = DateTime.MinValue;
        private Action _pending;

        public RateAction(int intervalMs) {
            _interval = TimeSpan.FromMilliseconds(intervalMs);
        }

        public void Post(Action action) {
            lock (_lock) {
                var now = DateTime.UtcNow;

                if (now - _last < _interval) {
                    _pending = action;
                    return;
                }

                _last = now;
                _pending = null;
            }

            action();
        }

        public void Dispose() {
            Action pending;

            lock (_lock) {
                pending = _pending;
                _pending = null;
            }

            pending?.Invoke();
        }
    }
}
