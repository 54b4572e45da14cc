using System;
using System.IO.Ports;

namespace Telmevio.Mitano.Configuration.Domain
{
    /// <summary>
    /// Settings snapshot with value equality over every property. A property added here must also
    /// be compared in Equals and mapped in OptionsPersister. Otherwise it is ignored when comparing
    /// and lost between runs.
    /// </summary>
    public class Options : IEquatable<Options>
    {
        /// <summary>
        /// Получать данные от контроллера по serial порту.
        /// </summary>
        public bool SerialEnable { get; set; }

        /// <summary>
        /// Последовательный порт (com-порт).
        /// </summary>
        public string SerialPortName { get; set; }

        /// <summary>
        /// Скорость передачи данных последовательного порта (бит в секунду).
        /// </summary>
        public int SerialPortBaudRate { get; set; }

        /// <summary>
        /// Кол-во битов данных в байте параметросн стандартного последовательного порта.
        /// </summary>
        public int SerialPortDataBits { get; set; }

        /// <summary>
        /// Стандартный бит контроля четности параметров последовательного обмена данными.
        /// </summary>
        public Parity SerialPortParity { get; set; }

        /// <summary>
        /// Стандартное кол-во стоповых битов параметров последовательного обмена данными.
        /// </summary>
        public StopBits SerialPortStopBits { get; set; }

        /// <summary>
        /// Таймаут ожидания ответа при получения данных (мс).
        /// </summary>
        public int ReadTimeoutMilliseconds { get; set; }

        /// <summary>
        /// Передавать данные от контроллера на сервер по TCP/IP.
        /// </summary>
        public bool ConnectToServer { get; set; }

        /// <summary>
        /// IP адрес сервера. Можно слать в указанное множество TCP сервер.
        /// </summary>
        public string ServerAddress { get; set; }

        /// <summary>
        /// Порт сервера сбора данных по TCP/IP.
        /// </summary>
        public ushort ServerPort { get; set; }

        /// <summary>
        /// Логин для подключения к серверу (если есть).
        /// </summary>
        public string ServerLogin { get; set; }

        /// <summary>
        /// Пароль.
        /// </summary>
        public string ServerPassword { get; set; }

        /// <summary>
        /// Получать данные от контроллера, подключенного к Wi-Fi сети, по Modbus TCP/IP.
        /// </summary>
        public bool WifiEnable { get; set; }

        /// <summary>
        /// Ip адрес контроллера в Wi-Fi сети.
        /// </summary>
        public string WifiIpAddress { get; set; }

        /// <summary>
        /// TCP порт контроллера на WiFi.
        /// </summary>
        public ushort WifiPort { get; set; }

        /// <summary>
        /// Таймаут ожидания ответа при получения данных по Wi-Fi (мс).
        /// </summary>
        public int WifiReadTimeoutMilliseconds { get; set; }

        /// <summary>
        /// These four are stored and compared like the others. DirectConnectPort is an int, while
        /// ServerPort and WifiPort are ushort.
        /// </summary>
        public bool UseDirectConnection { get; set; }
        public string DirectConnectHost { get; set; }
        public int DirectConnectPort { get; set; }
        public int DirectConnectMsgTimeout { get; set; }

        /// <summary>
        /// Создать копию параметра.
        /// </summary>
        public Options ShallowClone()
        {
            // Every property is a string or a value type, so the copy can be changed without
            // touching the original.
            return (Options)MemberwiseClone();
        }

        /// <summary>
        /// Сравнение с другим объектом.
        /// </summary>
        public bool Equals(Options other)
        {
            // Compares all twenty properties one by one. Strings compare by value and
            // case-sensitively, and two nulls count as equal, so a password change alone makes the
            // objects unequal. The argument must not be null.
            return SerialPortName == other.SerialPortName &&
                    SerialEnable == other.SerialEnable &&
                    SerialPortBaudRate == other.SerialPortBaudRate &&
                    SerialPortDataBits == other.SerialPortDataBits &&
                    SerialPortParity == other.SerialPortParity &&
                    SerialPortStopBits == other.SerialPortStopBits &&
                    ReadTimeoutMilliseconds == other.ReadTimeoutMilliseconds &&
                    ConnectToServer == other.ConnectToServer &&
                    Equals(ServerAddress, other.ServerAddress) &&
                    ServerPort == other.ServerPort &&
                    Equals(ServerLogin, other.ServerLogin) &&
                    Equals(ServerPassword, other.ServerPassword) &&
                    Equals(WifiEnable, other.WifiEnable) &&
                    Equals(WifiIpAddress, other.WifiIpAddress) &&
                    Equals(WifiPort, other.WifiPort) &&
                    WifiReadTimeoutMilliseconds == other.WifiReadTimeoutMilliseconds &&
                    UseDirectConnection == other.UseDirectConnection &&
                    Equals(DirectConnectHost, other.DirectConnectHost) &&
                    DirectConnectPort == other.DirectConnectPort &&
                    DirectConnectMsgTimeout == other.DirectConnectMsgTimeout;
        }
    }
}
