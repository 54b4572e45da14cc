using System;
using Telmevio.Mitano.Configuration.View;
using Telmevio.Mitano432Tm.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.Mitano432Tm.Configuration.Domain;
using Telmevio.Mitano432Tm.Configuration.ViewModel;

namespace Telmevio.Mitano432Tm.Configuration.View
{
    public interface IConfig432TMRs485View
    {
        void Bind(IISTOK432TMPresenter presenter, DeviceMITANO432TMViewModel model);

        void SetFilters(System.Collections.Generic.KeyValuePair<EventTable.Group, bool>[] groups);

        void SetTimeFilter(bool isEnabled, System.Nullable<DateTime> from, System.Nullable<DateTime> to);

        /// <summary>
        /// Закрывает всплывающую форму
        /// </summary>
        void Close();

        /// <summary>
        /// Показывает диалог сканировния ключа, который выполнит метод чтения.
        /// </summary>
        Key ShowReadKeyFromReaderDialog(int keyIndex);

        /// <summary>
        /// Показывает ошибку для таба.
        /// </summary>
        /// <param name="tabName">Идентификатор таба.</param>
        void ShowErrorForTab(string tabName, string error);

        /// <summary>
        /// Показать диалог с сообщением об ошибке.
        /// </summary>
        void ShowError(string message);

        /// <summary>
        /// Показывает всплывающую форму с сообщением - Закрыть без сохранения.
        /// </summary>
        /// <returns>Признак ответа:
        ///   * True  - выйти
        ///   * False - отменить выход.
        /// </returns>
        bool QueryCloseAndLooseChanges();

        /// <summary>
        /// Показывает диалог выполнения операции <paramref name="workerMethod"/> с заголовком <paramref name="title"/>.
        /// </summary>
        bool ShowProgressDialog(Action<Mitano.Configuration.View.ProgressDialog.WorkerInfo> workerMethod, string title);

        /// <summary>
        /// Показывает вопрос "Удалить ключ?" с кнопками "Удалить"/"Отмена".
        /// </summary>
        /// <returns> True -Удалить. False - нет</returns>
        bool QueryCanDeleteKey(int index);

        /// <summary>
        /// Отображает окно ввода ID Touch Memory-ключа и возвращает этот id. В случае, если ввод пустой - возвращается null
        /// </summary>
        byte[] EditKeyId(Byte[] id);

        /// <summary>
        /// Показывает окно "Сохранить как" и возвращает название файла
        /// </summary>
        /// <param name="filter">Фильтр расширений</param>
        string QueryFileToExport(string defaultExtention, string filter);

        void SaveAllToFile();
        bool QuerySaveAllToFile();
        uint QueryTempPassword();

        bool QueryDeviceDisconnectedWhenSave();
    }
}
