using System;
using System.ComponentModel;
using System.Windows;

namespace Telmevio.Mitano.Configuration.View.ProgressDialog
{
    /// <summary>
    /// Окно, в котором идёт фоновая работа расширения (чтение, запись, экспорт) с ходом выполнения и отменой
    /// </summary>
    public partial class ProgressDialogWindow : Window
    {
        private readonly BackgroundWorker _worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
        private readonly WorkerInfo _workerInfo;
        private readonly Action<WorkerInfo> _workerMethod;

        public ProgressDialogWindow(string title, Action<WorkerInfo> workerMethod, object userData = null)
        {
            InitializeComponent();
            Title = title;
            _workerMethod = workerMethod;
            _workerInfo = new WorkerInfo(_worker, userData);
            _worker.DoWork += (s, e) => _workerMethod(_workerInfo);
            _worker.ProgressChanged += (s, e) =>
            {
                progress.Value = e.ProgressPercentage;
                if (e.UserState is string text)
                    tbText.Text = text;
            };
            _worker.RunWorkerCompleted += (s, e) =>
            {
                Error = e.Error;
                if (IsVisible)
                    DialogResult = e.Error == null && !_worker.CancellationPending;
            };
            Loaded += (s, e) => _worker.RunWorkerAsync();
            Closed += (s, e) =>
            {
                if (_worker.IsBusy)
                    _worker.CancelAsync();
            };
        }

        /// <summary>Результат, записанный работой в WorkerInfo.Result</summary>
        public object Result => _workerInfo.Result;

        /// <summary>Ошибка, которой закончилась работа</summary>
        public Exception Error { get; private set; }

        /// <summary>
        /// Выполнить работу в окне; true - выполнена до конца, без отмены и ошибки (ошибка показывается)
        /// </summary>
        public static bool Execute(Window owner, string title, Action<WorkerInfo> workerMethod, object userData, out object result)
        {
            var dialog = new ProgressDialogWindow(title, workerMethod, userData) { Owner = owner };
            var completed = dialog.ShowDialog() ?? false;
            if (dialog.Error != null)
                MessageBox.Show(owner, dialog.Error.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            result = dialog.Result;
            return completed;
        }

        public static bool Execute(Window owner, string title, Action<WorkerInfo> workerMethod)
        {
            return Execute(owner, title, workerMethod, null, out _);
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            btnCancel.IsEnabled = false;
            _worker.CancelAsync();
        }
    }
}
