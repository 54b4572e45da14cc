using System;
using System.Collections.Generic;
using System.Threading;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano432Tm.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.Mitano432Tm.Configuration.Domain;
using Telmevio.Mitano432Tm.Configuration.ViewModel;
using Timer = System.Timers.Timer;

namespace Telmevio.Mitano432Tm.Configuration.View
{
    public interface IISTOK432TMPresenter
    {
        /// <summary>
        /// Вызывается при ошибке подключения.
        /// У подписчика (контроллера главного окна с вкладками) нужно вызывать <see cref="Disconnect"/>.
        /// </summary>
        event Action<Exception> OnConnectionError;

        /// <summary>
        /// Устройство
        /// </summary>
        MITANO432TM DeviceHost { get; }

        /// <summary>
        /// View
        /// </summary>
        IConfig432TMRs485View View { get; }

        /// <summary>
        /// Открытый канал для получения и передачи данных в <see cref="DeviceHost"/> по адресу <see cref="MITANO432TM.IP"/>
        /// </summary>
        IModbusChannel Channel { get; }

        /// <summary>
        /// Ассоциирует вьюху с данной моделью.
        /// </summary>
        void Bind(IConfig432TMRs485View view);

        /// <summary>
        /// Перечитать настройки плагина
        /// </summary>
        void OnSettingsChanged(object sender, EventArgs e);

        /// <summary>
        /// Список всех шагов для чтения settings.Devices
        /// </summary>
        Action<int>[] GetReadingSteps(Mitano.Configuration.View.ProgressDialog.WorkerInfo workerInfo);

        /// <summary>
        /// Читает общую информацию об устройстве, проверяя СРС.
        /// </summary>
        void ReadGeneralInfo();

        /// <summary>
        /// Читает параметры шлюза. Вызывается только после <see cref="ReadGeneralInfo"/> иначе может вывалится по NPR из-за нулевого приемника.
        /// </summary>
        void ReadConnectionProperties();

        /// <summary>
        /// Читает настройки потоков передачи данных на сервер
        /// </summary>
        void ReadConnectionConfiguration();

        /// <summary>
        /// Читает настройки датчиков.
        /// </summary>
        void ReadSensorConfigurations();

        /// <summary>
        /// Читает все ключи touch memory. 
        /// </summary>
        void ReadKeys();

        /// <summary>
        /// Читает коды по событиям.
        /// </summary>
        /// <param name="first">Признак вкладки: первая или вторая.</param>
        void ReadPgmOut(bool first);

        /// <summary>
        /// Чиаетм конфигурацию RS485.
        /// </summary>
        void ReadRs485Config();

        void TestPgm();

        void ReadArchive();
        IEnumerable<ArchiveItem> ReadArchive(int recordIndex, int recordsCount);

        /// <summary>
        /// Синхронизирует время устройства.
        /// </summary>
        void SynchronizeTime();

        /// <summary>
        /// Закрывает канал связи.
        /// </summary>
        bool Disconnect(Exception exception);

        /// <summary>
        /// Сохраняет конфигурацию в формате αβ конфигуратора
        /// </summary>
        void SaveToFile(string fileName);

        /// <summary>
        /// Загружет конфигурацию из формата αβ конфигуратора
        /// </summary>
        void LoadFromFile(string fileName);

        /// <summary>
        /// Сохраняет все конфигурации на устройство
        /// </summary>
        /// <param name="save">При значении true - cохранять и перегружать после записи.</param>
        /// <returns>True - сохранено, False - отменено</returns>
        bool SaveToDevice(bool save = false);

        /// <summary>
        /// Записывет все настройки устройства, кроме:
        /// * <see cref="Domain.PgmOut"/>
        /// * <see cref="Key"/>
        /// </summary>
        /// <returns>True - сохранено, False - отменено</returns>
        bool SaveGeneralInfoToDevice(bool save = false);

        /// <summary>
        /// Записывет настройки <see cref="Domain.ConnectionProperties"/> на устройство
        /// </summary>
        /// <returns>True - сохранено, False - отменено</returns>
        bool SaveConnectionPropertiesToDevice(bool save = false);

        /// <summary>
        /// Записывет настройки <see cref="Domain.ConnectionConfiguration"/> на устройство
        /// </summary>
        /// <returns>True - сохранено, False - отменено</returns>
        bool SaveConnectionConfigurationToDevice(bool save = false);

        /// <summary>
        /// Сохраняет настройки датчиков на устройство
        /// </summary>
        bool SaveSensorsToDevice();

        /// <summary>
        /// Сохраняет все заведенные ключи
        /// </summary>
        bool SaveKeysToDevice();

        /// <summary>
        /// Сохраняет параметры устройств на линиях RS485
        /// </summary>
        bool SaveRs485ToDevice();

        /// <summary>
        /// Удаляет ключ
        /// </summary>
        void DeleteKey(int index);

        /// <summary>
        /// Сохраняет код по событию первой или второй вкладки
        /// </summary>
        bool SavePgmOutToDevice(bool first);

        /// <summary>
        /// Сканировать ключ
        /// </summary>
        /// <param name="keyIndex">Индекс ключа</param>
        void ScanKey(int keyIndex);

        /// <summary>
        /// Фоновая задача, которая читает информацию по ключу
        /// </summary>
        void ReadKeyWorkerMethod(Mitano.Configuration.View.ProgressDialog.WorkerInfo workerInfo);
        /// <summary>
        /// Устанавливает на экран видимую вкладку с именем <paramref name="pageName"/>.
        /// </summary>
        /// <param name="pageName">Имя вкладки.</param>
        void SetCurrentPage(string pageName);

        /// <summary>
        /// Отображает окно ввода ID Touch Memory-ключа и сохраняет этот id в списке ключей в указанной позиции. В случае, если ввод пустой - id не сохраняется
        /// </summary>
        /// <param name="index">Позиция в списке ключей</param>
        void EditKeyId(int index);

        void ExportArchiveToPdf();

        void ChangeFilter(EventTable.Group group, bool isSelected);

        void EnableTimeFilter(bool enabled);

        void ChangeFilter(string from, string to);

        /// <summary>
        /// Вызывает вопрос, нужно ли закрывать вкладку, если есть несохраненные данные.
        /// </summary>
        void Close();

        /// <summary>
        /// Запрашивает временный пароль.
        /// </summary>
        uint QueryTempPassword();

        /// <summary>
        /// Отправляет временный пароль.
        /// </summary>
        /// <param name="password">Пароль.</param>
        void WriteTempPassword(uint password);

        bool QueryDeviceDisconnectedWhenSave();
    }
}
