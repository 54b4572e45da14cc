/*
 * Copies an Options object to and from the application's user settings, one property per setting.
 * The three serial-line parameters are packed into a single comma-separated string. Save builds
 * that string with ParityToString and StopBitsToString and persists at once. Load splits it and
 * maps the parts back with ParseDataBits, ParseParity and ParseStopBits, so each parse method must
 * accept what its matching format method writes. Load can also write: for one fixed stored
 * combination it switches off the server connection and saves that change.
 */
using System;
using System.IO.Ports;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Properties;


namespace Telmevio.Mitano.Configuration.DataAccess
{
    /// <summary>
    /// Сохранение/загрузка основных настроек программы.
    /// </summary>
    public static class OptionsPersister
    {
        /// <summary>
        /// Сохранить в User.config.
        /// </summary>
        public static void Save(Options options)
        {
            if (options == null) throw new ArgumentNullException("options");
            Settings.Default.SerialEnable = options.SerialEnable;
            Settings.Default.SerialPortName = options.SerialPortName;
            Settings.Default.SerialPortBaudRate = options.SerialPortBaudRate;
            // Packed as data bits, parity letter and stop bits; for example, 8 data bits with
            // Parity.None and StopBits.One give "8,n,1".
            Settings.Default.SerialPortSettings =
                $"{options.SerialPortDataBits},{ParityToString(options.SerialPortParity)},{StopBitsToString(options.SerialPortStopBits)}";
            Settings.Default.ReadTimeoutMilliseconds = options.ReadTimeoutMilliseconds;
            Settings.Default.ConnectToServer = options.ConnectToServer;
            Settings.Default.ServerAddress = options.ServerAddress;
            Settings.Default.ServerPort = options.ServerPort;
            Settings.Default.ServerLogin = options.ServerLogin;
            Settings.Default.ServerPassword = options.ServerPassword;
            Settings.Default.WifiEnable = options.WifiEnable;
            Settings.Default.WifiIpAddress = options.WifiIpAddress;
            Settings.Default.WifiPort = options.WifiPort;
            Settings.Default.WifiReadTimeoutMilliseconds = options.WifiReadTimeoutMilliseconds;
            Settings.Default.UseDirectConnection = options.UseDirectConnection;
            Settings.Default.DirectConnectHost = options.DirectConnectHost;
            Settings.Default.DirectConnectPort = options.DirectConnectPort;
            Settings.Default.DirectConnectMsgTimeout = options.DirectConnectMsgTimeout;
            // Persists everything assigned above in one call; without it the values stay only in
            // memory.
            Settings.Default.Save();
        }

        /// <summary>
        /// Загрузить из User.config.
        /// </summary>
        public static Options Load()
        {
            // A stored value like "8,n,1" yields three parts. Any other count, such as "8,n", is
            // rejected on the next line before any property is read.
            var serial = Settings.Default.SerialPortSettings.Split(',');
            if (serial.Length != 3) throw new ApplicationException("В параметрах порта должно быть три значения, разделенных запятой: <кол-во битов данных>,<четность>,<кол-во стоповых битов> (пример: 8,n,1).");
            var options = new Options
            {
                SerialEnable = Settings.Default.SerialEnable,
                SerialPortName = Settings.Default.SerialPortName,
                SerialPortBaudRate = Settings.Default.SerialPortBaudRate,
                SerialPortDataBits = ParseDataBits(serial[0]),
                SerialPortParity = ParseParity(serial[1]),
                SerialPortStopBits = ParseStopBits(serial[2]),
                ReadTimeoutMilliseconds = Settings.Default.ReadTimeoutMilliseconds,
                ConnectToServer = Settings.Default.ConnectToServer,
                ServerAddress = Settings.Default.ServerAddress,
                ServerPort = Settings.Default.ServerPort,
                ServerLogin = Settings.Default.ServerLogin,
                ServerPassword = Settings.Default.ServerPassword,
                WifiEnable = Settings.Default.WifiEnable,
                WifiIpAddress = Settings.Default.WifiIpAddress,
                WifiPort = Settings.Default.WifiPort,
                WifiReadTimeoutMilliseconds = Settings.Default.WifiReadTimeoutMilliseconds,
                UseDirectConnection = Settings.Default.UseDirectConnection,
                DirectConnectHost = Settings.Default.DirectConnectHost,
                DirectConnectPort = Settings.Default.DirectConnectPort,
                DirectConnectMsgTimeout = Settings.Default.DirectConnectMsgTimeout
            };

            // The && chain short-circuits: when ConnectToServer is false, the other comparisons
            // are skipped and isDefault stays false. It ends true only if address, port, login and
            // password all equal the fixed values checked here.
            var isDefault = options.ConnectToServer && options.ServerAddress.Equals("127.0.0.1");
            isDefault = isDefault && options.ServerPort.Equals((ushort)6566);
            isDefault = isDefault && options.ServerLogin.Equals("user");
            isDefault = isDefault && options.ServerPassword.Equals("user");
            
            // In that case the connection is turned off both in the returned options and in the
            // stored settings, and saved at once, so the next Load finds it already off.
            if (isDefault)
            {
                options.ConnectToServer = false;
                Settings.Default.ConnectToServer = options.ConnectToServer;
                Settings.Default.Save();
            }
            
            return options;
        }

        private static int ParseDataBits(string text)
        {
            // Unparsable text such as "x" falls back to 8 data bits instead of failing; the parsed
            // number is not range-checked.
            return int.TryParse(text, out int bits) ? bits : 8;
        }

        private static Parity ParseParity(string text)
        {
            // Lower-casing lets "N" and "n" both mean Parity.None. Anything other than the five
            // letters throws, which aborts Load.
            switch (text.ToLower())
            {
                case "e":
                    return Parity.Even;
                case "m":
                    return Parity.Mark;
                case "n":
                    return Parity.None;
                case "o":
                    return Parity.Odd;
                case "s":
                    return Parity.Space;
                default:
                    throw new ArgumentException(Resources.UnknownValue, nameof(text));
            }
        }

        private static StopBits ParseStopBits(string text)
        {
            // Here "n" means StopBits.None, apart from the parity "n"; the two are told apart only
            // by their position in the string. "1.5" must match exactly.
            switch (text.ToLower())
            {
                case "n":
                    return StopBits.None;
                case "1":
                    return StopBits.One;
                case "1.5":
                    return StopBits.OnePointFive;
                case "2":
                    return StopBits.Two;
                default:
                    throw new ArgumentException(Resources.UnknownValue, nameof(text));
            }
        }

        /// <summary>
        /// Inverse of ParseParity; a letter changed here must change there too, or saved settings
        /// will fail to load.
        /// </summary>
        private static string ParityToString(Parity value)
        {
            switch (value)
            {
                case Parity.Even:
                    return "e";
                case Parity.Mark:
                    return "m";
                case Parity.None:
                    return "n";
                case Parity.Odd:
                    return "o";
                case Parity.Space:
                    return "s";
                default:
                    throw new ArgumentException(Resources.UnknownValue, nameof(value));
            }
        }

        private static string StopBitsToString(StopBits value)
        {
            // Inverse of ParseStopBits, giving "n", "1", "1.5" or "2". Any other value throws
            // before Settings.Default.Save is reached, though the properties assigned earlier in
            // Save are already set in memory.
            if (value == StopBits.None) return "n";
            if (value == StopBits.One) return "1";
            if (value == StopBits.OnePointFive) return "1.5";
            if (value == StopBits.Two) return "2";
            throw new ArgumentException(Resources.UnknownValue, nameof(value));
        }
    }
}
