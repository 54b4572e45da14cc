/*
 * Runs a firmware update over RS485, sending bootloader commands through an IModbusChannel;
 * Request wraps each one in a frame of type 0x28 with a two-byte length. FillFirmware assigns the
 * channel, reads the device identity and checks it against the file. It then either resumes from
 * the device's last page or sends the file parameters, and transfers pages, each with its own CRC.
 * After that it starts and polls a whole-image CRC check, orders the copy into working flash,
 * waits for a handshake, polls the copy and closes the session. Progress and outcome go out
 * through the callbacks, the task view and the events. It returns true on success, false on errors
 * or a refused downgrade, and null when a status poll stops advancing.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.Updates;
using System.Windows;

namespace Telmevio.SKZV110.Configuration.Updates
{
    /// <summary>
    /// Класс загрузки прошивки по интерфейсу RS485
    /// </summary>
    internal class FirmwareLoader
    {
        #region Константы

        /// <summary>
        /// First byte of every frame Request builds.
        /// </summary>
        private const byte IncapsulateProtocolType = 0x28;

        #endregion Константы

        #region Свойства

        /// <summary>
        /// Set by a caller to stop the page transfer; it is checked once per page exchange and
        /// cleared by FillFirmware.
        /// </summary>
        public bool CancelFillFirmware { get; set; }

        /// <summary>
        /// Filled from the file before the page transfer; its page count, page size and file CRC
        /// drive every later stage.
        /// </summary>
        private FwFlashOptions FwOptions { get; set; }

        #endregion Свойства

        #region Ивенты и делееграты

        /// <summary>
        /// Делегат, использующийся для передачи информации в виде строки базовому коду
        /// </summary>
        public delegate void InfoDelegate();

        /// <summary>
        /// Ивент загрузки страниц во Flash в устройство
        /// </summary>
        public event InfoDelegate LoadedToDevice = () => { };

        /// <summary>
        /// Ивент загрузки страниц из Flash в Rom в устройстве
        /// </summary>
        public event InfoDelegate FirmwareLoaded = () => { };

        /// <summary>
        /// Ивент отмены передачи файла прошивки
        /// </summary>
        public event InfoDelegate LoadCancelled = () => { };

        /// <summary>
        /// Делегат завершения задачи
        /// </summary>
        public delegate void OnFinishTask(string message = null);

        /// <summary>
        /// Ивент успешного или неуспешного завершения задачи
        /// </summary>
        public event OnFinishTask FinishTask = (string b) => { };

        /// <summary>
        /// Событие для отображения прогресса передачи страниц
        /// </summary>
        public event Action<int> ShowTaskProgress = (int b) => { };

        /// <summary>
        /// Установить максимальное значение прогресса Задачи
        /// </summary>
        public event Action<int> SetMaxTaskProgress = (int b) => { };

        #endregion Ивенты и делееграты

        #region Методы

        /// <summary>
        /// Only stores the address; no channel is attached until FillFirmware runs.
        /// </summary>
        public FirmwareLoader(byte deviceAddress)
        {
            this.Deviceaddress = deviceAddress;
            this.CancelFillFirmware = false;
        }

        /// <summary>
        ///  Адрес устройства в сети и
        ///  Интерфейс  для взаимодействии с устройством
        /// </summary>
        public byte Deviceaddress { get; set; }

        /// <summary>
        /// Assigned at the start of FillFirmware; Request reads it, so Request cannot be used
        /// before then.
        /// </summary>
        private IModbusChannel Channel { get; set; }

        /// <summary>
        /// Frames reqData, sends it and returns the reply, or null when the reply type is neither
        /// the expected one nor Error nor Debug.
        /// </summary>
        private ReceiveMessageArgs Request(byte[] reqData, FwUpdateMessages receiveMsgType, int timeout = 400)
        {
            // The length field is reqData.Length + 2, written high byte first from a little-endian
            // BitConverter result; a one-byte command gives the frame 0x28, 0x00, 0x03, command.
            var ml = BitConverter.GetBytes(reqData.Length + 2);

            var data = new byte[reqData.Length + 3];
            data[0] = IncapsulateProtocolType;
            data[1] = ml[1];
            data[2] = ml[0];
            Array.Copy(reqData, 0, data, 3, reqData.Length);
            ReceiveMessageArgs recAns;
            var errCounter = 0;
            // An Error reply is sent again, up to three exchanges in all, and after the third
            // Error that reply is returned for the caller's error handling. Expected and Debug
            // replies end the loop at once.
            do
            {
                // Exceptions from the channel, such as timeouts, are not caught here and reach the
                // caller.
                recAns = new ReceiveMessageArgs(this.Channel.WriteReadOtherProtocol(this.Deviceaddress, data, timeout));
                if (recAns.Type != FwUpdateMessages.Error && recAns.Type != FwUpdateMessages.Debug && recAns.Type != receiveMsgType)
                {
                    return null;
                }

                errCounter++;
            }
            while (recAns.Type == FwUpdateMessages.Error && errCounter < 3);

            return recAns;
        }

        /// <summary>
        /// Shortcut for commands that consist only of the message-type byte.
        /// </summary>
        private ReceiveMessageArgs Request(FwUpdateMessages reqType, FwUpdateMessages receiveMsgType, int timeout = 400)
        {
            return this.Request(reqData: new[] { (byte)reqType }, receiveMsgType: receiveMsgType, timeout: timeout);
        }

        /// <summary>
        /// Turns port and timeout exceptions into advice for the user; any other exception passes
        /// its own message through.
        /// </summary>
        private string ExceptionsHandler(Exception exc)
        {
            if (exc is InvalidOperationException || exc is System.IO.IOException)
            {
                return "Ошибка COM порта. Проверьте физическое подключение преобразователя интерфейса RS485 к ПК.";
            }
            else if (exc is TimeoutException)
            {
                return "За отведенное время не было получено ответа. Проверьте соединение по интерфейсу RS485.";
            }
            else
            {
                return exc.Message;
            }
        }

        /// <summary>
        /// showMessageFunction and showErrorFunction receive progress and error texts. tasks is
        /// advanced with NextTask at the start of the page transfer, the CRC check and the copy
        /// stages, and each of those stages is marked with TaskSuccess on success.
        /// </summary>
        public bool? FillFirmware(FirmwareUpdate firmware, IModbusChannel channel, TasksViewModel tasks, Action<string> showMessageFunction, Action<string> showErrorFunction)
        {
            this.Channel = channel;
            ReceiveMessageArgs ans;

            #region Начало сессии

            // A blank instance, filled by ParseData from the descriptor reply.
            var deviceOptions = new DeviceOptions();
            showMessageFunction("Получение информации о приборе");
            try
            {
                // Here and at every later use, a true result from ErrorMessageHandler ends the
                // session with false.
                ans = this.Request(FwUpdateMessages.GetDescriptors, FwUpdateMessages.GetDescriptorsAnsw);
                if (ans == null || FwLoaderErrorHandler.ErrorMessageHandler(ans, showErrorFunction))
                {
                    return false;
                }

                deviceOptions.ParseData(ans.Data);
            }
            catch (Exception exc)
            {
                showErrorFunction(this.ExceptionsHandler(exc));
                return false;
            }

            // false rejects the file; null means the device holds newer software, so the user must
            // confirm the downgrade.
            var equals = deviceOptions.EqualsFwOptions(firmware.Options);
            if (equals == false)
            {
                showErrorFunction("Данная прошивка не подходит для подключенного прибора");
                return false;
            }

            // Declining the dialog skips the whole session and reaches the final return false.
            if (equals == true ||
                (equals == null
                 && MessageBox.Show("В данном устройстве версия ПО имеет более новую версию. Вы уверены что хотите обновить на более раннюю версию?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
            {
                int startPage = 0; // Номер старницы с которой необходимо начать загрузку
                var fwOption = new FwFlashOptions();//Получить параметры загружаемой прошивки.

                showMessageFunction("Чтение  параметров новой загружаемой прошивки FLASH");
                try
                {
                    // Asks which image parameters the device already holds, to decide between
                    // resuming and starting afresh.
                    ans = this.Request(FwUpdateMessages.FlashFwGetParams, FwUpdateMessages.FlashFwGetParamsAnsw);
                }
                catch (Exception exc)
                {
                    showErrorFunction(this.ExceptionsHandler(exc));
                    return false;
                }

                if (ans != null)
                {
                    if (FwLoaderErrorHandler.ErrorMessageHandler(ans, showErrorFunction))
                    {
                        return false;
                    }

                    // A Debug reply is shown as hex bytes and ends the session; Request hands
                    // Debug replies back without retrying. Later stages repeat this pattern.
                    if (ans.Type == FwUpdateMessages.Debug)
                    {
                        showErrorFunction(BitConverter.ToString(ans.AllMessage).Replace('-', ' '));
                        showErrorFunction("Прислано отладочное сообщение");
                        return false;
                    }

                    var mcu = new byte[15];
                    var type = new byte[20];
                    var hw = new byte[7];
                    var sw = new byte[7];
                    var cdate = new byte[8];

                    // Reply layout: MCU at 0 (15 bytes), type at 15 (20), hardware at 35 (7),
                    // software at 42 (7), date at 49 (8), then page count at 57 and file CRC at
                    // 59, two bytes each, so Data needs at least 61 bytes.
                    Array.Copy(ans.Data, 0, mcu, 0, mcu.Length);
                    Array.Copy(ans.Data, 15, type, 0, type.Length);
                    Array.Copy(ans.Data, 35, hw, 0, hw.Length);
                    Array.Copy(ans.Data, 42, sw, 0, sw.Length);
                    Array.Copy(ans.Data, 49, cdate, 0, cdate.Length);
                    var totalpages = Functions.ToUInt16(ans.Data, 57);
                    var crcs = Functions.ToUInt16(ans.Data, 59);

                    showMessageFunction("Чтение параметров завершено");
                    // Zero padding is stripped so these strings compare like the ones read from
                    // the file.
                    fwOption.MCU = Encoding.ASCII.GetString(mcu.Where(b => b != 0).ToArray());
                    fwOption.DeviceTypeFull = Encoding.ASCII.GetString(type.Where(b => b != 0).ToArray());
                    fwOption.HWVersion = Encoding.ASCII.GetString(hw.Where(b => b != 0).ToArray());
                    fwOption.SWVersion = Encoding.ASCII.GetString(sw.Where(b => b != 0).ToArray());
                    fwOption.CDate = Encoding.ASCII.GetString(cdate.Where(b => b != 0).ToArray());
                    fwOption.FileCrc = crcs;
                    fwOption.TotalPages = totalpages;
                    
                    // When FwFlashOptions.Equals finds the device parameters equal to the file's,
                    // the transfer resumes at the page the device reports instead of resending
                    // parameters.
                    if (fwOption.Equals(firmware.Options))
                    {
                        showMessageFunction("Отправка запроса на получение последней успешно загруженной страницы");
                        try
                        {
                            ans = this.Request(FwUpdateMessages.GetLastWritedFlashPage, FwUpdateMessages.GetLastWritedFlashPageAnsw);
                        }
                        catch (Exception exc)
                        {
                            showErrorFunction(this.ExceptionsHandler(exc));
                            return false;
                        }

                        if (ans != null)
                        {
                            if (FwLoaderErrorHandler.ErrorMessageHandler(ans, showErrorFunction))
                            {
                                return false;
                            }

                            if (ans.Type == FwUpdateMessages.Debug)
                            {
                                showErrorFunction(BitConverter.ToString(ans.AllMessage).Replace('-', ' '));
                                showErrorFunction("Прислано отладочное сообщение");
                                return false;
                            }

                            // The reply holds the device's page count at 0 and its last page
                            // number at 2. That number becomes the first index the page loop
                            // sends, so a reported 37 resumes by sending page 37.
                            var tPages = Functions.ToUInt16(ans.Data, 0);
                            var lSPage = Functions.ToUInt16(ans.Data, 2);
                            startPage = lSPage;
                            showMessageFunction("Последняя успешно загруженная страница" + lSPage + ". Общее число страниц прошивки " + tPages);
                        }
                        else
                        {
                            showErrorFunction("За отведенное время не было получено ответа");
                            return false;
                        }
                    }
                    else
                    {
                        FwFlashOptions opt = firmware.Options;
                        if (opt != null)
                        {
                            #region Копирование параметров нового файла в притивную память

                            // Each field is zero-padded to its fixed width. A string longer than
                            // 15, 20, 7, 7 or 8 characters makes Array.Copy throw. String length
                            // is used as the byte count, which holds for ASCII.
                            mcu = new byte[15];
                            type = new byte[20];
                            hw = new byte[7];
                            sw = new byte[7];
                            cdate = new byte[8];

                            Array.Copy(Encoding.ASCII.GetBytes(opt.MCU), mcu, opt.MCU.Length);
                            Array.Copy(Encoding.ASCII.GetBytes(opt.DeviceTypeFull), type, opt.DeviceTypeFull.Length);
                            Array.Copy(Encoding.ASCII.GetBytes(opt.HWVersion), hw, opt.HWVersion.Length);
                            Array.Copy(Encoding.ASCII.GetBytes(opt.SWVersion), sw, opt.SWVersion.Length);
                            Array.Copy(Encoding.ASCII.GetBytes(opt.CDate), cdate, opt.CDate.Length);

                            // 1 + 15 + 20 + 7 + 7 + 8 + 2 + 2 = 62 bytes, in the same field order
                            // as the device's parameter reply, shifted by one for the command
                            // byte.
                            var dataToDevice = new byte[1 + mcu.Length + type.Length + hw.Length + sw.Length + cdate.Length + 2 + 2];
                            dataToDevice[0] = 5; // Код команды
                            Array.Copy(mcu, 0, dataToDevice, 1, mcu.Length);
                            Array.Copy(type, 0, dataToDevice, 16, type.Length);
                            Array.Copy(hw, 0, dataToDevice, 36, hw.Length);
                            Array.Copy(sw, 0, dataToDevice, 43, sw.Length);
                            Array.Copy(cdate, 0, dataToDevice, 50, cdate.Length);

                            // Page count and CRC go high byte first, the same order as the length
                            // field in Request.
                            var page = BitConverter.GetBytes(opt.TotalPages);
                            dataToDevice[58] = page[1];
                            dataToDevice[59] = page[0];

                            var crc = BitConverter.GetBytes(opt.FileCrc);
                            dataToDevice[60] = crc[1];
                            dataToDevice[61] = crc[0];
                            #endregion

                            #region Передача параметров прошивки
                            showMessageFunction("Отправка параметров загружаемой прошивки ");

                            try
                            {
                                // After the device confirms with FLashFwNewParamsOk, the page
                                // transfer starts at page 0.
                                ans = this.Request(dataToDevice, FwUpdateMessages.FLashFwNewParamsOk);
                            }
                            catch (Exception exc)
                            {
                                showErrorFunction(this.ExceptionsHandler(exc));
                                return false;
                            }

                            if (ans != null)
                            {
                                if (FwLoaderErrorHandler.ErrorMessageHandler(ans, showErrorFunction))
                                {
                                    return false;
                                }

                                if (ans.Type == FwUpdateMessages.Debug)
                                {
                                    showErrorFunction(BitConverter.ToString(ans.AllMessage).Replace('-', ' '));
                                    showErrorFunction("Прислано отладочное сообщение");
                                    return false;
                                }

                                showMessageFunction("Принято подтверждение получения параметров");
                            }
                            else
                            {
                                showErrorFunction("За отведенное время не было получено ответа");
                                return false;
                            }
                            #endregion
                        }
                    }
                }
                else
                {
                    showErrorFunction("Произошла ошибка при чтении параметров. Данные не получены");
                    return false;
                }

                #endregion Начало сессии

                #region Передача страниц

                this.FwOptions = firmware.Options;
                // передача страниц прошивки
                var counter = BitConverter.GetBytes(this.FwOptions.TotalPages);
                tasks.NextTask().Run();
                showMessageFunction("Передача страниц Flash памяти. Общее число страниц " + this.FwOptions.TotalPages);
                this.SetMaxTaskProgress(this.FwOptions.TotalPages);
                // A resumed transfer starts the progress bar at startPage out of TotalPages.
                this.ShowTaskProgress(startPage);
                // page advances only when the device acknowledges the right page number and CRC. A
                // mismatch reports an error and sends the same page again, so the loop ends only
                // on success, a failed exchange, a Debug reply or cancellation.
                for (int page = startPage; page < this.FwOptions.TotalPages;)
                {
                    var fw = firmware.GetPage(page).Data.ToArray();
                    // The CRC covers the whole page buffer while only PageSize bytes are sent, so
                    // each page should be exactly PageSize long; a shorter one makes Array.Copy
                    // throw.
                    ushort crc = Crc16.BytesToCrc16(fw);
                    var pagenum = BitConverter.GetBytes(page);
                    var crcBytes = BitConverter.GetBytes(crc);

                    // Frame: command 17, then the low two bytes of the total page count, the page
                    // number and the page CRC, each high byte first, then the page data; a
                    // 256-byte page gives 263 bytes.
                    var dataForSend = new byte[this.FwOptions.PageSize + 7];
                    dataForSend[0] = 17; // Код команды
                    dataForSend[1] = counter[1];
                    dataForSend[2] = counter[0];
                    dataForSend[3] = pagenum[1];
                    dataForSend[4] = pagenum[0];
                    dataForSend[5] = crcBytes[1];
                    dataForSend[6] = crcBytes[0];
                    Array.Copy(fw, 0, dataForSend, 7, this.FwOptions.PageSize);

                    try
                    {
                        ans = this.Request(dataForSend, FwUpdateMessages.FlashFwPageOk);
                    }
                    catch (Exception exc)
                    {
                        showErrorFunction(this.ExceptionsHandler(exc));
                        tasks.TaskError();
                        return false;
                    }

                    if (ans != null)
                    {
                        if (FwLoaderErrorHandler.ErrorMessageHandler(ans, showErrorFunction))
                        {
                            tasks.TaskError();
                            return false;
                        }

                        if (ans.Type == FwUpdateMessages.Debug)
                        {
                            showErrorFunction(BitConverter.ToString(ans.AllMessage).Replace('-', ' '));
                            showErrorFunction("Прислано отладочное сообщение");
                            return false;
                        }

                        // The acknowledgement carries the written page number in bytes 0-1 and its
                        // CRC in bytes 2-3.
                        ushort receivedPageNum = Functions.ToUInt16(ans.Data[0], ans.Data[1]);
                        ushort receivedCrc = Functions.ToUInt16(ans.Data[2], ans.Data[3]);
                        
                        if (receivedPageNum != page)
                        {
                            // Page numbers are shown counting from one, so index 4 appears as 5.
                            showErrorFunction("Неверный номер записанной страницы. Ожидалось " + (page + 1) + " Получено " + (receivedPageNum + 1));
                        }
                        else if (receivedCrc != crc)
                        {
                            showErrorFunction("Неверная CRC записанной страницы. Ожидалось 0x" + crc.ToString("X") + " Получено 0x" + receivedCrc.ToString("X"));
                        }
                        else
                        {
                            page++;
                        }
                    }
                    else
                    {
                        showErrorFunction("Ошибка при передаче страницы " + (page + 1) + ". За отведенное время не было получено ответа. Проверьте соединение по интерфейсу RS485");
                        tasks.TaskError();
                        return false;
                    }

                    // Progress and the cancel flag are checked after every exchange, including one
                    // that will resend the same page.
                    this.ShowTaskProgress(page);
                    if (this.CancelFillFirmware)
                    {
                        showMessageFunction("Передача страниц отменена пользователем");
                        // The flag is cleared before LoadCancelled is raised, so the next call
                        // starts uncancelled.
                        this.CancelFillFirmware = false;
                        this.LoadCancelled();
                        tasks.TaskError();
                        return false;
                    }
                }

                showMessageFunction("Передача страниц завершена");
                tasks.TaskSuccess();
                // Each event starts with an empty handler, so raising it needs no null check.
                this.LoadedToDevice();
                #endregion

                // Clears a cancel request that arrived after the last page, so it cannot stop the
                // next run's transfer.
                this.CancelFillFirmware = false;

                #region Проверка контрольной суммы файла

                showMessageFunction("Отправка команды проверки общего CRC");
                try
                {
                    // Starts the device's CRC calculation over the stored image; the result is
                    // then polled.
                    ans = this.Request(FwUpdateMessages.CheckFlashCRC, FwUpdateMessages.CheckFlashCRCAnsw);
                }
                catch (Exception exc)
                {
                    showErrorFunction(this.ExceptionsHandler(exc));
                    return false;
                }

                if (ans != null)
                {
                    if (FwLoaderErrorHandler.ErrorMessageHandler(ans, showErrorFunction))
                    {
                        return false;
                    }

                    if (ans.Type == FwUpdateMessages.Debug)
                    {
                        showErrorFunction(BitConverter.ToString(ans.AllMessage).Replace('-', ' '));
                        showErrorFunction("Прислано отладочное сообщение");
                        return false;
                    }

                    showMessageFunction("Ответ на команду принят");
                }
                else
                {
                    showErrorFunction("За отведенное вермя не был получен правильный ответ");
                    return false;
                }

                showMessageFunction("Начало выполнения подсчета общего CRC");
                // The CRC stage gets its own task entry and a fresh progress range of TotalPages.
                tasks.NextTask().Run();
                this.SetMaxTaskProgress(this.FwOptions.TotalPages);
                this.ShowTaskProgress(0);

                // remmem is the last page the device reported, and mistCount counts consecutive
                // polls in which it did not change; 50 such polls in a row give up with null.
                ushort remmem = 0;
                ushort mistCount = 0;
                // The loop ends once the reported page reaches TotalPages; the CRC itself is
                // compared only on a reply with status 2.
                while (remmem != this.FwOptions.TotalPages)
                {
                    byte status;
                    try
                    {
                        // A 10 ms pause before each status poll paces the requests.
                        Thread.Sleep(10);
                        ans = this.Request(FwUpdateMessages.CheckFlashCRCStatus, FwUpdateMessages.CheckFlashCRCStatusAnsw);
                    }
                    catch (Exception exc)
                    {
                        tasks.TaskError();
                        showErrorFunction(this.ExceptionsHandler(exc));
                        return false;
                    }

                    if (ans != null)
                    {
                        if (FwLoaderErrorHandler.ErrorMessageHandler(ans, showErrorFunction))
                        {
                            return false;
                        }

                        if (ans.Type == FwUpdateMessages.Debug)
                        {
                            showErrorFunction(BitConverter.ToString(ans.AllMessage).Replace('-', ' '));
                            tasks.TaskError();
                            showErrorFunction("Прислано отладочное сообщение");
                            return false;
                        }

                        // Status reply: status at byte 0, current page at bytes 1-2, CRC at bytes
                        // 3-4.
                        status = ans.Data[0];
                        var page = Functions.ToUInt16(ans.Data, 1);

                        // Since remmem starts at 0, a first reply reporting page 0 already counts
                        // as a repeat.
                        if (page == remmem)
                        {
                            mistCount++;
                        }
                        else
                        {
                            remmem = page;
                            mistCount = 0;
                        }

                        if (mistCount == 50)
                        {
                            tasks.TaskError();
                            showErrorFunction("Ошибка при подсчете CRC. Попробуйте перезагрузить устройство");
                            return null;
                        }

                        var crc = Functions.ToUInt16(ans.Data, 3);
                        // Status 2 ends the check and requires both the file CRC and the full page
                        // count; status 1 only updates progress, and any other value is ignored.
                        switch (status)
                        {
                            case 2:
                                if (crc != this.FwOptions.FileCrc)
                                {
                                    showErrorFunction("Неверно подсчитано CRC. Ожидалось 0x" + this.FwOptions.FileCrc.ToString("X") + ", принято 0x" + crc.ToString("X"));
                                    tasks.TaskError();
                                    return false;
                                }

                                if (remmem == this.FwOptions.TotalPages)
                                {
                                    // Все выполнено
                                }
                                else
                                {
                                    showErrorFunction("Неверное количество страниц. Ожидалось " + this.FwOptions.TotalPages + ", принято " + remmem);
                                    tasks.TaskError();
                                    return false;
                                }

                                break;

                            case 1: // В процессе
                                this.ShowTaskProgress(remmem);
                                break;
                        }
                    }
                    else
                    {
                        showErrorFunction("За отведенное время не было получено ответа");
                        tasks.TaskError();
                        return false;
                    }
                }

                showMessageFunction("CRC успешно подсчитано");
                tasks.TaskSuccess();
                this.ShowTaskProgress(0);

                #endregion

                #region Копирование страниц из временной памяти в рабочий код

                showMessageFunction("Отправка команды копирования страниц");
                try
                {
                    // Orders the device to copy the checked image into working flash; the code
                    // then waits for a handshake answer before polling the copy.
                    ans = this.Request(FwUpdateMessages.LoadFlashToRom, FwUpdateMessages.LoadFlashToRomOk);
                }
                catch (Exception exc)
                {
                    showErrorFunction(this.ExceptionsHandler(exc));
                    return false;
                }

                if (ans != null)
                {
                    if (FwLoaderErrorHandler.ErrorMessageHandler(ans, showErrorFunction))
                    {
                        return false;
                    }

                    if (ans.Type == FwUpdateMessages.Debug)
                    {
                        showErrorFunction(BitConverter.ToString(ans.AllMessage).Replace('-', ' '));
                        showErrorFunction("Прислано отладочное сообщение");
                        return false;
                    }

                    showMessageFunction("Ответ на команду принят");
                }
                else
                {
                    showErrorFunction("За отведенное вермя не был получен правильный ответ");
                    return false;
                }

                // Ожидание выполнения команды ver.2
                showMessageFunction("Ожидание перезагрузки устройства.....");

                var rebooted = false;
                // Up to 1000 handshake attempts. Timeouts are swallowed so the device may stay
                // silent for a while, and a reply of another type just tries again. Any other
                // exception is not caught and leaves FillFirmware.
                for (var i = 0; i < 1000; i++)
                {
                    try
                    {
                        ans = this.Request(reqType: FwUpdateMessages.Handshake, receiveMsgType: FwUpdateMessages.HandshakeOk);
                        if (ans != null)
                        {
                            if (FwLoaderErrorHandler.ErrorMessageHandler(ans, showErrorFunction))
                            {
                                return false;
                            }

                            showMessageFunction("Устройство перезагружено");
                            rebooted = true;
                            break;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                }

                if (!rebooted)
                {
                    showErrorFunction("Время ожидания устройства истекло");
                    return false;
                }

                showMessageFunction("Копирование страниц во Flash память контроллера " + this.FwOptions.TotalPages);
                tasks.NextTask().Run();
                this.SetMaxTaskProgress(this.FwOptions.TotalPages);
                this.ShowTaskProgress(0);
                byte stat = 0; //0-INIT, 1-В процессе, 2- ОШИбка, 3- Выполнено
                remmem = 0;
                mistCount = 0;
                // Polling stops on the full page count or on status 2; the check after the loop
                // tells the two apart.
                while (remmem != this.FwOptions.TotalPages && stat != 2)
                {
                    ans = null;
                    try
                    {
                        // Each poll retries Debug replies up to 50 times, 250 ms apart; any other
                        // reply, or null, ends the retries.
                        for (var i = 0; i < 50; i++)
                        {
                            ans = this.Request(FwUpdateMessages.LoadFlashToRomStatus, FwUpdateMessages.LoadFlashToRomStatusAnsw);
                            if (ans == null || ans.Type != FwUpdateMessages.Debug)
                            {
                                break;
                            }

                            Thread.Sleep(250);
                        }
                    }
                    catch (Exception exc)
                    {
                        tasks.TaskError();
                        showErrorFunction(this.ExceptionsHandler(exc));
                        return false;
                    }

                    if (ans != null)
                    {
                        if (FwLoaderErrorHandler.ErrorMessageHandler(ans, showErrorFunction))
                        {
                            return false;
                        }

                        if (ans.Type == FwUpdateMessages.Debug)
                        {
                            showErrorFunction(BitConverter.ToString(ans.AllMessage).Replace('-', ' '));
                            showErrorFunction("Прислано отладочное сообщение");
                            return false;
                        }

                        stat = ans.Data[0];
                        // In this reply the page number sits at bytes 3-4, not at 1-2 as in the
                        // CRC status reply.
                        var page = Functions.ToUInt16(ans.Data, 3);

                        if (page == remmem)
                        {
                            mistCount++;
                        }
                        else
                        {
                            remmem = page;
                            mistCount = 0;
                        }

                        // 100 unchanged replies in a row give up with null, twice the limit of the
                        // CRC stage.
                        if (mistCount == 100)
                        {
                            tasks.TaskError();
                            showErrorFunction("Ошибка. Попробуйте перезагрузить устройство");
                            return null;
                        }

                        this.ShowTaskProgress(remmem);
                    }
                    else
                    {
                        showErrorFunction("За отведенное время не было получено ответа");
                        tasks.TaskError();
                        return false;
                    }
                }

                // Status 2 with the full page count passes as success; only a short count fails
                // here.
                if (stat == 2 && remmem != this.FwOptions.TotalPages)
                {
                    showErrorFunction("Ошибка при копировании страниц во Flash память контроллера");
                    tasks.TaskError();
                    return false;
                }

                showMessageFunction("Копирование страниц во Flash память контроллера завершено");
                this.ShowTaskProgress(0);
                tasks.TaskSuccess();
                #endregion

                #region Завершение сессии

                showMessageFunction("Отправка запроса на завершение сеанса с устройством ");

                try
                {
                    // Closes the bootloader session; FirmwareLoaded is raised and true returned
                    // only after this is acknowledged.
                    ans = this.Request(FwUpdateMessages.Kissoff, FwUpdateMessages.KissoffOk);
                }
                catch (Exception exc)
                {
                    showErrorFunction(this.ExceptionsHandler(exc));
                    return false;
                }

                if (ans != null)
                {
                    if (FwLoaderErrorHandler.ErrorMessageHandler(ans, showErrorFunction))
                    {
                        return false;
                    }

                    showMessageFunction("Ответ на завершение сеанса принят");
                }
                else
                {
                    showErrorFunction("За отведенное вермя не был получен правильный ответ");
                    return false;
                }
                #endregion

                this.FirmwareLoaded();
                return true;
            }

            // Reached only when the user declines the downgrade.
            return false;
        }

        #endregion Методы


    }
    /// <summary>
    /// Pairs a page's bytes with a CRC value. The readonly fields fix the list reference but not
    /// the list contents, and copies of the struct share the same list.
    /// </summary>
    public struct FwPage
    {
        /// <summary>
        /// CRC страницы
        /// </summary>
        public readonly ushort CRC;

        /// <summary>
        /// Данные страницы
        /// </summary>
        public readonly System.Collections.Generic.List<byte> Data;

        public FwPage(System.Collections.Generic.List<byte> data, ushort crc)
        {
            this.Data = data;
            this.CRC = crc;
        }
    }
}
