/*
 * Runs a complete firmware update of one device over an IModbusChannel as a fixed sequence of
 * request/response exchanges. Text goes to caller-supplied message and error callbacks, and stage
 * changes go to a TasksViewModel and to events. FillFirmware is the only entry point. It stores
 * the channel, checks the device against the firmware, then either resumes from the device's last
 * written page or sends the firmware description. It then transfers every page with a per-page
 * CRC, polls the device while it checks the overall CRC, copies the pages and restarts, and
 * finally ends the session. Each exchange goes through Request, which frames the command and
 * retries certain replies; failures return false, most after a message to the error callback.
 */
using System;
using System.Linq;
using System.Windows;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;


namespace Telmevio.Mitano.Configuration.Updates
{
    public class FirmwareLoader
    {
        /// <summary>
        /// Unlike the events below, this one has no default handler. It is raised with the number
        /// of pages processed so far in the current stage, or with 0 when a stage resets.
        /// </summary>
        public event Action<Int32> ShowTaskProgress;
        /// <summary>
        /// The empty default handlers let these events be raised directly without a null check.
        /// LoadedToDevice fires after the last page is transferred and before the CRC check.
        /// FirmwareLoaded fires only on a successful finish, and LoadCancelled only when
        /// CancelFillFirmware stops the page transfer.
        /// </summary>
        public event Action LoadedToDevice = () => { };
        public event Action FirmwareLoaded = () => { };
        public event Action LoadCancelled = () => { }; 
        public event Action<string> FinishTask = b => { };
        public event Action<Int32> SetMaxTaskProgress = b => { };

        /// <summary>
        /// Отменена ли загрузка прошивки
        /// </summary>
        public bool CancelFillFirmware { get; set; }

        /// <summary>
        /// Опции прошивки 
        /// </summary>
        private FwFlashOptions FwOptions { get; set; }

        /// <summary>
        /// Адрес устройства
        /// </summary>
        public Byte Deviceaddress { get; set; }
        
        /// <summary>
        /// Assigned at the start of FillFirmware and read by Request, so Request can only run after
        /// FillFirmware has set it.
        /// </summary>
        IModbusChannel Channel { get; set; }
        /// <summary>
        /// Only stores the address; the channel comes later with each FillFirmware call.
        /// Deviceaddress is public and is swapped to 254 for a time during the restart wait.
        /// </summary>
        public FirmwareLoader(Byte deviceAddress)
        {
            Deviceaddress = deviceAddress;
            CancelFillFirmware = false;
        }

        /// <summary>
        /// Метод необходимых для проверки соединения прибором и запроса основных параметров
        /// </summary>
        /// <param name="reqData">Данные</param>
        /// <param name="receiveMsgType">Ожидаемый типо сообщения</param>
        /// <returns>Полученные данные</returns>
        private ReceiveMessageArgs Request(byte[] reqData, int receiveMsgType, int timeout = 400)
        {
            // Frames reqData as one service byte, then a two-byte length (reqData length plus 2)
            // high byte first on a little-endian host, then reqData. Example: a one-byte command
            // gives a four-byte buffer whose length field is 0x00 0x03.
            var lenBuffer = BitConverter.GetBytes(reqData.Length + 2);
            byte[] buffer = new Byte[reqData.Length + 3];
            buffer[0] = (byte)Services.UPDATE_SERVICES;
            buffer[1] = lenBuffer[1];
            buffer[2] = lenBuffer[0];
            Array.Copy(reqData, 0, buffer, 3, reqData.Length);
            var requestCounter = 0;
            Exception exc = null;
            ReceiveMessageArgs receiveData = null;

            // A reply whose Type is not 255, 254 or receiveMsgType ends the call at once with
            // null. A thrown exception or a Type 255 reply leads to another attempt, up to three
            // in total. A Type 254 reply or the expected type stops the loop at once. After three
            // attempts the last reply is returned even if its Type is 255; if the final attempt
            // threw, that exception is rethrown instead.
            while (true)
            {
                try
                {
                    receiveData = new ReceiveMessageArgs(Channel.WriteReadOtherProtocol(Deviceaddress, buffer, timeout));                                       
                    // Clearing exc here means an exception from an earlier attempt is not rethrown
                    // once a later attempt gets a reply.
                    exc = null;

                    if (receiveData.Type != 255 && receiveData.Type != 254 && receiveData.Type != receiveMsgType)
                        return null;
                }
                catch (Exception ex)
                {
                    exc = ex;
                }
                requestCounter++;
                if (receiveData == null && requestCounter < 3)
                    continue;
                if (receiveData?.Type != 255 || requestCounter >= 3)
                    break;
            }

            // Only the last attempt's exception reaches the caller. FillFirmware turns it into
            // text through ExceptionsHandler or, in the restart wait, skips TimeoutException.
            if (exc != null)
                throw exc;
            return receiveData;
        }


        /// <summary>
        /// Shows a modal WPF Yes/No box that blocks the calling thread until it is answered, and
        /// returns true only for Yes. FillFirmware calls it only when the device's SWVersion is
        /// greater than the file's.
        /// </summary>
        private static bool ConfirmDowngrade()
        {
            return MessageBox.Show("В данном устройстве версия ПО имеет более новую версию. Вы уверены что хотите обновить на более раннюю версию?",
                "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Runs the whole update synchronously on the calling thread, with Thread.Sleep in its
        /// polling loops and a modal box for downgrades. pageFromZero chooses whether page numbers
        /// sent to the device start at 0 or at 1. Every return statement gives true or false, never
        /// null. tasks is advanced with NextTask().Run() at the transfer, CRC and copy stages,
        /// receives TaskSuccess after each completed stage, and receives TaskError on many of its
        /// failures.
        /// </summary>
        public bool? FillFirmware(FirmwareUpdate firmware, IModbusChannel channel, TasksViewModel tasks,
            System.Action<String> showMessageFunction, System.Action<String> showErrorFunction, Boolean pageFromZero = false)
        {
            // Request reads Channel, so it has to be set before any exchange.
            Channel = channel;
            
            
            ReceiveMessageArgs receiveMessage;

            //запрос на проверку соединения и получение параметров
            var devOptions = new DeviceOptions();

            showMessageFunction("Получение информации о приборе");
            try
            {
                receiveMessage = Request(new byte[] { (byte)UpdateCommands.READ_DEVICE_INFO }, (byte)AnswerType.ANSWER_READ_DEVICE_INFO, 400);
                // A null reply means Request saw an unexpected Type, and the load stops without a
                // message. When ErrorMessageHandler returns true the reply is treated as an error
                // and the load stops.
                if (receiveMessage == null || FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                    return false;

                
                devOptions.ParseData(receiveMessage.Data);

            }
            catch (Exception exc)
            {
                showErrorFunction(ExceptionsHandler(exc));
                return false;
            }
            // EqualsFwOptions yields a bool?. False is reported as an unsuitable firmware, null
            // ends the load without a message, and only true goes on.
            var equ = devOptions.EqualsFwOptions(firmware.Options);
            if (equ == false)
            {
               showErrorFunction("Данная прошивка не подходит для подключенного прибора");
               return false;
            }
            
            if (equ != true)
                return false;//равны ли опции данного устройства
            
            //Если в приборе более новая версия, спрашиваем пользователя
        if (!(devOptions.SWVersion > firmware.Options.SWVersion) || ConfirmDowngrade())
        {         
            //последняя успешно записанная страница
            int lastSuccDownloadedPage = 0;
            
            // Reached when the device's SWVersion is not greater than the file's, or when the user
            // confirmed the downgrade; otherwise execution goes to the final return false.
            // FwOptions starts as a fresh FwFlashOptions and stays that way if the device reply
            // below is not parsed.
            FwOptions = new FwFlashOptions();
            
            showMessageFunction("Чтение  параметров новой загружаемой прошивки FLASH");
           

            //Запрос на чтение опций загруженной прошивки
            try
            {
               // Asks which firmware description the device already holds, so that an interrupted
               // load can be resumed.
               receiveMessage = Request(new byte[] { (byte)UpdateCommands.READ_FIRMWARE_INFO }, (byte)AnswerType.ANSWER_READ_FIRMWARE_INFO);
            }
            catch (Exception exc)
            {
                showErrorFunction(ExceptionsHandler(exc));
                return false;
            }

            if (receiveMessage == null)
            {
                showErrorFunction("Произошла ошибка при чтении параметров. Данные не получены");
                return false;
            }

            // The description is parsed only when no byte of Data equals 255. Otherwise the error
            // checks and the parsing are skipped, and FwOptions keeps its fresh values for the
            // comparison below. Parsing needs at least 61 bytes of Data, since the last field ends
            // at index 60; a shorter reply makes Array.Copy throw outside any try.
            if (receiveMessage.Data.All(x => x != 255))
            {
                //Обработка ошибок
                if (FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                    return false;
                if (receiveMessage.Type == (byte)AnswerType.DEBUG_STRING)
                {
                    // Dumps the whole frame as space-separated hex pairs, e.g. bytes 0x01 0xAB
                    // become "01 AB", before the closing message. The same pattern follows each
                    // later request.
                    showErrorFunction(BitConverter.ToString(receiveMessage.AllMessage).Replace('-', ' '));
                    showErrorFunction("Прислано отладочное сообщение");
                    return false;
                }

                // Data layout: MCU at 0–14, name at 15–34, hardware version at 35–41, software
                // version at 42–48, date at 49–56, page count at 57–58 and file CRC at 59–60.
                // SET_FIRMWARE_INFO below writes the same widths one byte further on.
                byte[] mcu = new byte[15];
                byte[] name = new byte[20];
                byte[] hw = new byte[7];
                byte[] sw = new byte[7];
                byte[] date = new byte[8];

                Array.Copy(receiveMessage.Data, 0, mcu, 0, mcu.Length);
                Array.Copy(receiveMessage.Data, 15, name, 0, name.Length);
                Array.Copy(receiveMessage.Data, 35, hw, 0, hw.Length);
                Array.Copy(receiveMessage.Data, 42, sw, 0,
                    sw.Length);
                Array.Copy(receiveMessage.Data, 49, date, 0,
                    date.Length);

                //Получаем количество страниц 
                int totalPages =
                    Functions.ToUInt16(receiveMessage.Data, 57);

                //Получаем CRC
                var fileCrc =
                    Functions.ToUInt16(receiveMessage.Data, 59);

                showMessageFunction("Чтение параметров завершено");

                // Zero bytes are dropped before decoding so the padding does not end up in the
                // strings; a zero inside a field is dropped as well.
                FwOptions.MCU = System.Text.Encoding.ASCII.GetString(mcu.
                        Where(b => b != 0).
                        ToArray());
                
                FwOptions.DeviceTypeFull = System.Text.Encoding.ASCII.GetString(name.
                    Where(b => b != 0).
                    ToArray());

                Version hwVer;
                // Version text that does not parse, such as an empty field, leaves HWVersion null
                // instead of throwing; SWVersion below is handled the same way.
                FwOptions.HWVersion = Version.TryParse(System.Text.Encoding.ASCII.GetString(hw.
                    Where(b => b != 0).
                    ToArray()), out hwVer)
                    ? hwVer
                  : null;

                Version swVer;
                FwOptions.SWVersion = Version.TryParse(System.Text.Encoding.ASCII.GetString(sw.
                    Where(b => b != 0).
                    ToArray()), out swVer)
                    ? swVer
                    : null;

                FwOptions.CDate = System.Text.Encoding.ASCII.GetString(date.
                    Where(b => b != 0).
                    ToArray());

                FwOptions.FileCrc = fileCrc;

                FwOptions.TotalPages = totalPages;

            }

            // Equality is decided by FwFlashOptions.Equals. If the device already holds this
            // firmware's description, the load resumes from the device's last written page.
            // Otherwise the description is sent and the transfer starts at page index 0.
            if (FwOptions.Equals(firmware.Options))
            {
                showMessageFunction("Отправка запроса на получение последней успешно загруженной страницы");
                try
                {
                    receiveMessage = Request(new byte[] { (byte)UpdateCommands.READ_FIRMWARE_LAST_WRITED_PAGE }, (byte)AnswerType.ANSWER_READ_FIRMWARE_LAST_WRITED_PAGE);

                }
                catch (Exception exc)
                {
                    showErrorFunction(ExceptionsHandler(exc));
                    return false;
                }
                if (receiveMessage != null)
                {
                    if (FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                        return false;
                    if (receiveMessage.Type == (byte)AnswerType.DEBUG_STRING)
                    {
                        showErrorFunction(BitConverter.ToString(receiveMessage.AllMessage).Replace('-', ' '));
                        showErrorFunction("Прислано отладочное сообщение");
                        return false;
                    }

                    // Data[0..1] holds the device's total page count, used only in the message,
                    // and Data[2..3] holds the last written page.
                    var totalPages = Functions.ToUInt16(receiveMessage.Data, 0);
                    var lastPage = Functions.ToUInt16(receiveMessage.Data, 2);

                    // Becomes the starting page index of the transfer loop.
                    lastSuccDownloadedPage = lastPage;

                    showMessageFunction("Последняя успешно загруженная страница" + lastPage.ToString() + ". Общее число страниц прошивки " + totalPages.ToString());
                }
                else
                {
                    showErrorFunction("За отведенное время не было получено ответа");
                    return false;
                }


            }
            else
            {
                var fwOpt = firmware.Options;
                if (fwOpt != null)
                {
                    byte[] mcu = new byte[15];
                    byte[] name = new byte[20];
                    byte[] hw = new byte[7];
                    byte[] sw = new byte[7];
                    byte[] date = new byte[8];

                    // Each string is ASCII-encoded into a zero-filled, fixed-width field. Copying
                    // Length bytes requires each text to fit; for example, an MCU name longer than
                    // 15 characters makes Array.Copy throw. Versions go out as major.minor, so
                    // version 2.3.1 is sent as "2.3".
                    Array.Copy(System.Text.Encoding.ASCII.GetBytes(fwOpt.MCU), mcu, fwOpt.MCU.Length);
                    Array.Copy(System.Text.Encoding.ASCII.GetBytes(fwOpt.DeviceTypeFull), name, fwOpt.DeviceTypeFull.Length);
                    Array.Copy(System.Text.Encoding.ASCII.GetBytes(fwOpt.HWVersion.ToString(2)), hw, fwOpt.HWVersion.ToString(2).Length);
                    Array.Copy(System.Text.Encoding.ASCII.GetBytes(fwOpt.SWVersion.ToString(2)), sw, fwOpt.SWVersion.ToString(2).Length);
                    Array.Copy(System.Text.Encoding.ASCII.GetBytes(fwOpt.CDate), date, fwOpt.CDate.Length);

                    // 62 bytes = 1 command byte + 15 + 20 + 7 + 7 + 8 text bytes + 2 for the page
                    // count + 2 for the CRC. The fields start at 1, 16, 36, 43, 50, 58 and 60.
                    byte[] buffer = new byte[62];
                    buffer[0] = (byte)UpdateCommands.SET_FIRMWARE_INFO;
                    Array.Copy(mcu, 0, buffer, 1, mcu.Length);
                    Array.Copy(name, 0, buffer, 16, name.Length);
                    Array.Copy(hw, 0, buffer, 36, hw.Length);
                    Array.Copy(sw, 0, buffer, 43, sw.Length);
                    Array.Copy(date, 0, buffer, 50, date.Length);

                    // TotalPages is truncated to 16 bits. Both values are written as index 1 then
                    // index 0 of the GetBytes output, which puts the high byte first on a
                    // little-endian host.
                    var totalPgCount = BitConverter.GetBytes((UInt16)fwOpt.TotalPages);
                    buffer[58] = totalPgCount[1];
                    buffer[59] = totalPgCount[0];

                    var fileCrc = BitConverter.GetBytes(fwOpt.FileCrc);
                    buffer[60] = fileCrc[1];
                    buffer[61] = fileCrc[0];

                    showMessageFunction("Отправка параметров загружаемой прошивки ");
                
                    //Отправляем запрос
                    try
                    {
                        receiveMessage = Request(buffer, (byte) AnswerType.ANSWER_SET_FIRMWARE_INFO);
                    }
                    catch (Exception exc)
                    {
                        showErrorFunction(ExceptionsHandler(exc));
                        return false;
                    }

                    if (receiveMessage != null)
                    {
                        //Обработка ошибок
                        if (FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                            return false;
                        if (receiveMessage.Type == (byte) AnswerType.DEBUG_STRING)
                        {
                            showErrorFunction(BitConverter.ToString(receiveMessage.AllMessage).Replace('-', ' '));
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

                }
            }

                // From here on the file's options are used instead of the description read from
                // the device, so TotalPages, PageSize and FileCrc below all come from
                // firmware.Options.
                FwOptions = firmware.Options;

                // Computed once and sent in every page frame.
                var countPagesBytes = BitConverter.GetBytes((UInt16)FwOptions.TotalPages);
            //Передача страниц
            tasks.NextTask().Run();
            showMessageFunction("Передача страниц Flash памяти. Общее число страниц " + FwOptions.TotalPages.ToString());
            SetMaxTaskProgress(FwOptions.TotalPages);
            // On a resume, progress starts at the number of pages the device already has.
            ShowTaskProgress?.Invoke(lastSuccDownloadedPage);

            int pageIndex = lastSuccDownloadedPage;
            // Each iteration sends one page. pageIndex advances only when the device echoes the
            // expected page number and CRC; on a mismatch the error is shown and the same page is
            // sent again. The loop ends at TotalPages, or earlier on a failed exchange or on
            // cancellation.
            while (pageIndex < FwOptions.TotalPages)
            {
                var pageBytes = firmware.GetPage(pageIndex).Data.ToArray();
                // The CRC is computed by Crc16.BytesToCrc16 over all of pageBytes and compared
                // with the CRC the device echoes.
                var crcBytes = Crc16.BytesToCrc16(pageBytes, 0, 0xFFFF);

                // Example: with pageFromZero false and a resume from last page 40, pageIndex
                // starts at 40 and the first frame carries page number 41; with pageFromZero true
                // it carries 40.
                var pageNumber = pageFromZero == false ? pageIndex + 1 : pageIndex;
                var numBufNum = BitConverter.GetBytes(pageNumber);
                var numBufCrc = BitConverter.GetBytes(crcBytes);

                // Frame layout: command byte, total pages (2 bytes), page number (2), page CRC
                // (2), then PageSize data bytes, with each 16-bit value high byte first. Only the
                // low 16 bits of pageNumber are sent. pageBytes must hold at least PageSize bytes,
                // or Array.Copy throws outside the try.
                byte[] buffer = new byte[FwOptions.PageSize + 7];
                buffer[0] = (byte)UpdateCommands.START_PAGE_TRANSFER;
                buffer[1] = countPagesBytes[1];
                buffer[2] = countPagesBytes[0];

                buffer[3] = numBufNum[1];
                buffer[4] = numBufNum[0];
                buffer[5] = numBufCrc[1];
                buffer[6] = numBufCrc[0];

                Array.Copy(pageBytes, 0, buffer, 7, FwOptions.PageSize);

                try
                {
                    receiveMessage = Request(buffer, (byte)AnswerType.PAGE_WRITE_SUCCESFULLY);
                }
                catch (Exception exc)
                {
                    showErrorFunction(ExceptionsHandler(exc));
                    tasks.TaskError();
                    return false;
                }

                if (receiveMessage != null)
                {
                    //Обработка ошибок
                    if (FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                    {
                        tasks.TaskError();
                        return false;
                    }
                    if (receiveMessage.Type == (byte)AnswerType.DEBUG_STRING)
                    {
                        showErrorFunction(BitConverter.ToString(receiveMessage.AllMessage).Replace('-', ' '));
                        showErrorFunction("Прислано отладочное сообщение");
                        return false;
                    }

                    // The reply's first two bytes are the page number written and the next two are
                    // its CRC; both must equal what was sent.
                    UInt16 numberPageRecv = Functions.ToUInt16(receiveMessage.Data[0], receiveMessage.Data[1]);
                    UInt16 crcPageRecv = Functions.ToUInt16(receiveMessage.Data[2], receiveMessage.Data[3]);

                    if (numberPageRecv != pageNumber)
                    {
                        showErrorFunction("Неверный номер записанной страницы. Ожидалось " +
                                          pageNumber.ToString() + " Получено " +
                                          numberPageRecv.ToString());
                    }
                    else if (crcPageRecv != crcBytes)
                    {
                        showErrorFunction("Неверная CRC записанной страницы. Ожидалось 0x" + crcBytes.ToString("X") + " Получено 0x" + crcPageRecv.ToString("X"));
                    }
                    else
                        pageIndex++;
                }
                else
                {
                    showErrorFunction("Ошибка при передаче страницы " + (pageIndex + 1).ToString() + ". За отведенное время не было получено ответа. Проверьте соединение по интерфейсу RS485");
                    tasks.TaskError();
                    return false;
                }
                // Raised after every reply, mismatches included, so the bar shows the index of the
                // next page to send.
                ShowTaskProgress?.Invoke(pageIndex);

                // Cancellation is noticed only here, after the current page exchange has
                // completed.
                if (CancelFillFirmware)
                {
                    showMessageFunction("Передача страниц отменена пользователем");
                    CancelFillFirmware = false;
                    LoadCancelled();
                    tasks.TaskError();
                    return false;
                }
            }

            showMessageFunction("Передача страниц завершена");
            tasks.TaskSuccess();
                        
            // Raised once all pages are on the device, before the overall CRC check.
            LoadedToDevice();

            //Отправка команды проверки общего CRC
            CancelFillFirmware = false;
            showMessageFunction("Отправка команды проверки общего CRC");

            try
            {
                // The reply to this command only confirms that the check has started; its result
                // is read by polling below.
                receiveMessage = Request(new byte[] { (byte)UpdateCommands.CHECK_CRC_ALL_PAGE },
                (byte)AnswerType.CRC_CHECK_PENDING);
            }
            catch (Exception exc)
            {
                showErrorFunction(ExceptionsHandler(exc));
                return false;
            }

            if (receiveMessage != null)
            {
                //Обработка ошибок
                if (FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                    return false;
                if (receiveMessage.Type == (byte)AnswerType.DEBUG_STRING)
                {
                    showErrorFunction(BitConverter.ToString(receiveMessage.AllMessage).Replace('-', ' '));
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
            tasks.NextTask().Run();
            //Сброс счетчика
            SetMaxTaskProgress(FwOptions.TotalPages);
            // Progress restarts at 0 because this stage counts the pages again from the beginning.
            ShowTaskProgress?.Invoke(0);
            UInt16 pageProgress = 0;
            byte stateMessage = 0;
            UInt16 waitCrcErrorCounter = 0; //на случай, если по какой-то причине ошибка не вернется

            // A status poll whose page progress equals the previous one counts as a stall. The
            // load fails after 300 consecutive stalls on a serial port, or 50 on other channels.
            // Each stall costs the 100 ms pre-request sleep, the request time and an extra 10 ms
            // or 500 ms sleep. With instant replies the limit is reached after about 300 × 110 ms
            // = 33 s on serial and 50 × 600 ms = 30 s otherwise.
            int waitCountError = (Channel.ChannelType == ChannelType.SerialPort ? 300 : 50);
            // The loop ends when reported progress equals TotalPages, or at the break when state 2
            // passes both checks. If progress reaches TotalPages without state 2, the loop exits
            // without the CRC comparison.
            while (pageProgress != FwOptions.TotalPages)
            {
                try
                {
                    System.Threading.Thread.Sleep(100);
                    receiveMessage = Request(new byte[] { (byte)UpdateCommands.READ_CRC_ALL_STATUS },
                    (byte)AnswerType.GET_CRC_ALL_STATUS);
                }
                catch (Exception exc)
                {
                    tasks.TaskError();
                    showErrorFunction(ExceptionsHandler(exc));
                    return false;
                }

                if (receiveMessage != null)
                {
                    //Обработка ошибок
                    if (FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                        return false;
                    if (receiveMessage.Type == (byte)AnswerType.DEBUG_STRING)
                    {
                        showErrorFunction(BitConverter.ToString(receiveMessage.AllMessage).Replace('-', ' '));
                        tasks.TaskError();
                        showErrorFunction("Прислано отладочное сообщение");
                        return false;
                    }

                    // Status reply layout: Data[0] is the state, Data[1..2] the pages processed
                    // and Data[3..4] the computed CRC. State 1 only updates the progress bar.
                    stateMessage = receiveMessage.Data[0];                    
                    var pageProgressBytes = Functions.ToUInt16(receiveMessage.Data, 1);
                    if (pageProgressBytes == pageProgress)
                    {
                        waitCrcErrorCounter++;
                        System.Threading.Thread.Sleep(Channel.ChannelType == ChannelType.SerialPort ? 10 : 500);
                    }
                    else
                    {
                        pageProgress = pageProgressBytes;
                        waitCrcErrorCounter = 0;
                    }

                    if (waitCrcErrorCounter >= waitCountError)
                    {
                        tasks.TaskError();
                        showErrorFunction("Ошибка при подсчете CRC. Попробуйте перезагрузить устройство");
                        return false;
                    }

                    var fileCrc = Functions.ToUInt16(receiveMessage.Data, 3);

                    if (stateMessage == 2)//если подсчет окончен
                    {
                        // On completion both the computed CRC and the page count must match the
                        // file's options.
                        if (fileCrc != FwOptions.FileCrc)
                        {
                            showErrorFunction("Неверно подсчитано CRC. Ожидалось 0x" + FwOptions.FileCrc.ToString("X") + ", принято 0x" + fileCrc.ToString("X"));
                            tasks.TaskError();
                            return false;
                        }

                        if (pageProgress != FwOptions.TotalPages)
                        {
                            showErrorFunction("Неверное количество страниц. Ожидалось " + FwOptions.TotalPages.ToString() + ", принято " + pageProgress.ToString());
                            tasks.TaskError();
                            return false;
                        }
                        break;
                    }
                    if (stateMessage == 1)
                    {
                        ShowTaskProgress?.Invoke(pageProgress);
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
            ShowTaskProgress?.Invoke(0);

            showMessageFunction("Отправка команды копирования страниц");
            try
            {
                // TcpServer channels get COPY_PAGES_TCP and other channels get COPY_PAGES; both
                // expect COPY_PAGES_PENDING.
                if (channel.ChannelType == ChannelType.TcpServer)
                    receiveMessage = Request(new byte[] { (byte)UpdateCommands.COPY_PAGES_TCP },
                        (byte)AnswerType.COPY_PAGES_PENDING);
                else
                    receiveMessage = Request(new byte[] { (byte)UpdateCommands.COPY_PAGES },
                        (byte)AnswerType.COPY_PAGES_PENDING);
            }
            //Для прошивок 4.14 и ,15 версий, неизвестно почему так получилось.
            catch (TimeoutException exc)
            {
                // For device versions 4.14 and 4.15 a timeout here is ignored. receiveMessage then
                // still holds the last CRC status reply, which is not null, so the code below
                // processes that earlier reply as this command's answer.
                if (devOptions.SWVersion != Version.Parse("4.14") && devOptions.SWVersion != Version.Parse("4.15"))
                {
                    showErrorFunction(ExceptionsHandler(exc));
                    return false;
                }
            }
            catch (Exception exc)
            {
                showErrorFunction(ExceptionsHandler(exc));
                return false;
            }

            if (receiveMessage != null)
            {
                //Обработка ошибок
                if (FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                    return false;
                if (receiveMessage.Type == (byte)AnswerType.DEBUG_STRING)
                {
                    showErrorFunction(BitConverter.ToString(receiveMessage.AllMessage).Replace('-', ' '));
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


            // On a TcpServer channel the load counts as finished once the copy command is
            // accepted; the restart wait, copy progress and END exchange are skipped.
            if (channel.ChannelType == ChannelType.TcpServer)
            {
                FirmwareLoaded();
                return true;
            }


            showMessageFunction("Ожидание перезагрузки устройства.....");


            var reloaded = false;
            // Waits for the device to answer again after restarting, with up to 500 READ_BASE_INFO
            // requests, each of which may be retried inside Request. A TimeoutException or a null
            // reply moves on to the next attempt, while any other exception leaves FillFirmware
            // unhandled.
            for (int i = 0; i < 500; i++)
            {
                try
                {
                    receiveMessage = Request(new byte[] { (byte)UpdateCommands.READ_BASE_INFO },
                        (byte)AnswerType.ANSWER_READ_BASE_INFO);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                //если была ошибка то верятно пришло сообщение о перезапуске и вернулся null
                if (receiveMessage != null)
                {
                    if (FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                        return false;

                    showMessageFunction("Устройство перезагружено");
                    reloaded = true;
                    break;
                }

            }

            if (!reloaded)
            {
                // If the device never answered at its own address, the same wait is repeated at
                // address 254. The finally puts the configured address back even on an early
                // return or an exception.
                byte address = Deviceaddress;
                Deviceaddress = 254;

                try
                {
                    for (int i = 0; i < 500; i++)
                    {
                        try
                        {
                            receiveMessage = Request(new byte[] { (byte)UpdateCommands.READ_BASE_INFO },
                                (byte)AnswerType.ANSWER_READ_BASE_INFO);
                        }
                        catch (TimeoutException)
                        {
                            continue;
                        }
                        //если была ошибка то верятно пришло сообщение о перезапуске и вернулся null
                        if (receiveMessage != null)
                        {
                            if (FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                                return false;

                            showMessageFunction("Устройство перезагружено");
                            reloaded = true;
                            break;
                        }
                    }
                }
                finally
                {
                    Deviceaddress = address;
                }
            }

            if (!reloaded)
            {
                showErrorFunction("Время ожидания устройства истекло");
                return false;
            }


            showMessageFunction("Копирование страниц во Flash память контроллера " + FwOptions.TotalPages.ToString());
            tasks.NextTask().Run();

            //Сброс счетчика
            SetMaxTaskProgress(FwOptions.TotalPages);
            ShowTaskProgress(0);
            stateMessage = 0;
            pageProgress = 0;
            waitCrcErrorCounter = 0; //на случай, если по какой-то причине ошибка не вернется

            // Copy progress polling ends when progress reaches TotalPages or the state byte is 2.
            // Unlike the CRC loop, there is no sleep between polls apart from the retries below.
            while (pageProgress != FwOptions.TotalPages && stateMessage != 2)
            {
                receiveMessage = null;
                //Несколько раз пытаемся получить страницу
                try
                {
                    // Up to 50 attempts, 250 ms apart, are made while the reply has Type 255;
                    // after 50 such replies the last one goes on to the checks below.
                    for (int i = 0; i < 50; i++)
                    {
                        receiveMessage = Request(new byte[] { (byte)UpdateCommands.PAGE_WRITE_PROGRESS },
                            (byte)AnswerType.GET_PAGE_WRITE_PROGRESS);

                        //Бывает, чтото пошло не так и вместо нормального ответа приходит прерывание, если это так пробуем еще
                        // раз
                        if (receiveMessage != null && receiveMessage.Type == 255)
                        {
                            System.Threading.Thread.Sleep(250);
                            continue;
                        }
                        break;
                    }
                }
                catch (Exception exc)
                {
                    tasks.TaskError();
                    showErrorFunction(ExceptionsHandler(exc));
                    return false;
                }

                if (receiveMessage != null)
                {
                    //Обработка ошибок
                    if (FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                        return false;
                    if (receiveMessage.Type == (byte)AnswerType.DEBUG_STRING)
                    {
                        showErrorFunction(BitConverter.ToString(receiveMessage.AllMessage).Replace('-', ' '));
                        showErrorFunction("Прислано отладочное сообщение");
                        return false;
                    }


                    stateMessage = receiveMessage.Data[0];
                    // Here progress is read from Data[3..4], not from Data[1..2] as in the CRC
                    // status reply.
                    var pageProgressRecv = Functions.ToUInt16(receiveMessage.Data, 3);
                    if (pageProgressRecv == pageProgress)
                    {
                        waitCrcErrorCounter++;
                    }
                    else
                    {
                        pageProgress = pageProgressRecv;
                        waitCrcErrorCounter = 0;
                    }

                    // The counter rises by one for each unchanged reply and resets on any change,
                    // so the load fails after exactly 100 consecutive polls without progress.
                    if (waitCrcErrorCounter == 100)
                    {
                        tasks.TaskError();
                        showErrorFunction("Ошибка. Попробуйте перезагрузить устройство");
                        return false;
                    }

                    ShowTaskProgress(pageProgress);
                }
                else
                {
                    showErrorFunction("За отведенное время не было получено ответа");
                    tasks.TaskError();
                    return false;
                }
            }

            showMessageFunction("Копирование страниц во Flash память контроллера завершено");
            ShowTaskProgress(0);
            tasks.TaskSuccess();

            //Если все успешно - то отправляем завершение обновления

            showMessageFunction("Отправка запроса на завершение сеанса с устройством ");
            try
            {
                // Closes the session; FirmwareLoaded is raised only after this answer is accepted.
                receiveMessage = Request(new byte[] { (byte)UpdateCommands.END }, (byte)AnswerType.END_SERVICE_ANSWER);
            }
            catch (Exception exc)
            {
                showErrorFunction(ExceptionsHandler(exc));
                return false;
            }

            if (receiveMessage != null)
            {
                //Обработка ошибок
                if (FwLoaderErrorHandler.ErrorMessageHandler(receiveMessage, showErrorFunction))
                    return false;

                showMessageFunction("Ответ на завершение сеанса принят");
            }
            else
            {
                showErrorFunction("За отведенное вермя не был получен правильный ответ");
                return false;
            }
            FirmwareLoaded();
            return true;
        }
            
        
        // Reached only when the device runs a newer SWVersion and the user declines the downgrade
        // in ConfirmDowngrade.
        return false;
        }
        /// <summary>
        /// Turns an exception from Request into user text. InvalidOperationException and
        /// IOException become a serial-port connection message, TimeoutException a no-answer
        /// message, and anything else its own Message.
        /// </summary>
        private string ExceptionsHandler(Exception exc)
        {
            if (exc is InvalidOperationException || exc is System.IO.IOException)
                return "Ошибка COM порта. Проверьте физическое подключение преобразователя интерфейса RS485 к ПК.";
            if (exc is TimeoutException)
                return "За отведенное время не было получено ответа. Проверьте соединение по интерфейсу RS485.";

            return exc.Message;
        }


    }
}
