using System.ComponentModel;

namespace Telmevio.Mitano.Configuration.View.ProgressDialog
{
    /// <summary>
    /// Связь фоновой работы с окном хода выполнения: отмена, ход, результат и входные данные
    /// </summary>
    public class WorkerInfo
    {
        private readonly BackgroundWorker _worker;

        public WorkerInfo(BackgroundWorker worker, object userData = null)
        {
            _worker = worker;
            UserData = userData;
        }

        public bool IsCancelled => _worker.CancellationPending;

        public object UserData { get; }

        public object Result { get; set; }

        public void Progress(string text, int percent)
        {
            if (_worker.WorkerReportsProgress)
                _worker.ReportProgress(percent, text);
        }
    }
}
