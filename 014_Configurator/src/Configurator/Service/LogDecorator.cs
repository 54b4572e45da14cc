using log4net;

namespace Telmevio.Mitano.Configuration.Service
{
    /// <summary>
    /// Журнал программы (log4net) для расширений
    /// </summary>
    public class LogDecorator : IMyLog
    {
        private readonly ILog _log;

        public LogDecorator(ILog log)
        {
            _log = log;
        }

        public void Debug(object message) => _log.Debug(message);

        public void DebugFormat(string format, params object[] args) => _log.DebugFormat(format, args);

        public void InfoFormat(string format, params object[] args) => _log.InfoFormat(format, args);

        public void Error(object message) => _log.Error(message);

        public void ErrorFormat(string format, params object[] args) => _log.ErrorFormat(format, args);
    }
}
