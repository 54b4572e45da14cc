using System;
using System.Threading;

namespace Telmevio.Mitano.Configuration
{
    /// <summary>
    /// Периодическое действие (опрос устройства): следующий запуск через период после окончания предыдущего
    /// </summary>
    public class RecurrentTask
    {
        private readonly TimeSpan _period;
        private readonly Action _action;
        private Timer _timer;

        public RecurrentTask(TimeSpan period, Action action)
        {
            _period = period;
            _action = action;
        }

        public bool IsRunning { get; private set; }

        public void Start()
        {
            lock (this)
            {
                if (IsRunning)
                    return;
                IsRunning = true;
                _timer = new Timer(OnTimer, null, _period, Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                IsRunning = false;
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void OnTimer(object state)
        {
            try
            {
                _action();
            }
            finally
            {
                lock (this)
                {
                    if (IsRunning)
                        _timer?.Change(_period, Timeout.InfiniteTimeSpan);
                }
            }
        }
    }
}
