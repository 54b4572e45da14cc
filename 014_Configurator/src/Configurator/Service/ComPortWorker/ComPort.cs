using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Telmevio.Mitano.Configuration.Service.SerialPort;

namespace Telmevio.Mitano.Configuration.Service.ComPortWorker
{
    /// <summary>
    /// COM-порт на функциях Win32 (kernel32): настройка через DCB, чтение и запись с перекрытием
    /// </summary>
    public class ComPort : Port
    {
        private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, OpenExisting = 3, FileFlagOverlapped = 0x40000000;
        private const uint PurgeRxClear = 0x0008, PurgeRxAbort = 0x0002;
        private const uint SetRts = 3, ClrRts = 4, SetDtr = 5, ClrDtr = 6;
        private const uint MsCtsOn = 0x0010;
        private const int ErrorIoPending = 997;

        private readonly uint _baudRate;
        private readonly Parity _parity;
        private readonly int _dataBits;
        private readonly StopBits _stopBits;
        private SafeFileHandle _handle;
        private bool _dtrEnable, _rtsEnable;
        private int _readTimeout = 1000, _writeTimeout = 1000;

        public ComPort(string name, uint baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            Device = name;
            _baudRate = baudRate;
            _parity = parity;
            _dataBits = dataBits;
            _stopBits = stopBits;
        }

        public void Open()
        {
            _handle = CreateFile(@"\\.\" + Device, GenericRead | GenericWrite, 0, IntPtr.Zero, OpenExisting, FileFlagOverlapped, IntPtr.Zero);
            if (_handle.IsInvalid)
                throw new IOException($"Не удалось открыть порт {Device}.", new Win32Exception(Marshal.GetLastWin32Error()));

            var dcb = new Dcb();
            dcb.DCBLength = (uint)Marshal.SizeOf(typeof(Dcb));
            Check(GetCommState(_handle, ref dcb));
            dcb.BaudRate = _baudRate;
            dcb.ByteSize = (byte)_dataBits;
            dcb.Parity = (byte)_parity;
            dcb.StopBits = (byte)(_stopBits == StopBits.One ? 0 : _stopBits == StopBits.OnePointFive ? 1 : (int)_stopBits);
            dcb.FlagBinary = true;
            dcb.FlagParity = _parity != Parity.None;
            dcb.FlagDtrControl = DtrControl.Disable;
            dcb.FlagRtsControl = RtsControl.Disable;
            Check(SetCommState(_handle, ref dcb));
            DtrEnable = _dtrEnable;
            RtsEnable = _rtsEnable;
            var timeouts = new CommTimeouts { ReadIntervalTimeout = uint.MaxValue };
            Check(SetCommTimeouts(_handle, ref timeouts));
        }

        public override bool CtsHolding
        {
            get
            {
                Check(GetCommModemStatus(_handle, out var status));
                return (status & MsCtsOn) != 0;
            }
        }

        public override bool DtrEnable
        {
            get => _dtrEnable;
            set
            {
                if (_handle != null) // у неоткрытого порта значение только запоминается
                    Check(EscapeCommFunction(_handle, value ? SetDtr : ClrDtr));
                _dtrEnable = value;
            }
        }

        public override bool RtsEnable
        {
            get => _rtsEnable;
            set
            {
                if (_handle != null) // у неоткрытого порта значение только запоминается
                    Check(EscapeCommFunction(_handle, value ? SetRts : ClrRts));
                _rtsEnable = value;
            }
        }

        public override int ReadTimeout
        {
            get => _readTimeout;
            set => _readTimeout = value;
        }

        public override int WriteTimeout
        {
            get => _writeTimeout;
            set => _writeTimeout = value;
        }

        /// <summary>
        /// Ждать данных не дольше timeout
        /// </summary>
        public override bool Wait(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (!IsInterrupted)
            {
                Check(ClearCommError(_handle, out _, out var stat));
                if (stat.cbInQue > 0)
                    return true;
                if (DateTime.UtcNow >= deadline)
                    return false;
                Thread.Sleep(1);
            }
            return false;
        }

        public override int ReadByte()
        {
            if (!Wait(TimeSpan.FromMilliseconds(_readTimeout)))
                throw new TimeoutException("Истекло время ожидания ответа.");
            var buffer = new byte[1];
            return Transfer(buffer, 0, 1, false) == 1 ? buffer[0] : throw new TimeoutException("Истекло время ожидания ответа.");
        }

        public override byte[] Read(int timeout)
        {
            if (!Wait(TimeSpan.FromMilliseconds(timeout)))
                return new byte[0];
            Check(ClearCommError(_handle, out _, out var stat));
            var buffer = new byte[stat.cbInQue];
            var read = Transfer(buffer, 0, buffer.Length, false);
            Array.Resize(ref buffer, read);
            return buffer;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Transfer(buffer, offset, count, true) != count)
                throw new TimeoutException("Истекло время записи в порт.");
        }

        public override void DiscardInBuffer()
        {
            Check(PurgeComm(_handle, PurgeRxClear | PurgeRxAbort));
        }

        protected override void DisposePort()
        {
            _handle?.Dispose();
            _handle = null;
        }

        private unsafe int Transfer(byte[] buffer, int offset, int count, bool write)
        {
            using (var overlapped = new ExceptionSafeOverlapped())
            {
                var native = overlapped.NativeOverlapped(buffer);
                uint done;
                bool ok;
                fixed (byte* data = buffer)
                {
                    ok = write
                        ? WriteFile(_handle, data + offset, (uint)count, out done, native)
                        : ReadFile(_handle, data + offset, (uint)count, out done, native);
                    if (!ok)
                    {
                        if (Marshal.GetLastWin32Error() != ErrorIoPending)
                            throw new GsmException("Ошибка обмена с портом " + Device, GsmErrorClass.OsError, Marshal.GetLastWin32Error());
                        if (!overlapped.Event.WaitOne(write ? _writeTimeout : _readTimeout))
                        {
                            CancelIo(_handle);
                            return 0;
                        }
                        Check(GetOverlappedResult(_handle, native, out done, false));
                    }
                }
                return (int)done;
            }
        }

        private void Check(bool result)
        {
            if (!result)
                throw new GsmException("Ошибка порта " + Device, GsmErrorClass.OsError, Marshal.GetLastWin32Error());
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CommTimeouts
        {
            public uint ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant, WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ComStat
        {
            public uint Flags, cbInQue, cbOutQue;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetCommState(SafeFileHandle handle, ref Dcb dcb);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCommState(SafeFileHandle handle, ref Dcb dcb);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCommTimeouts(SafeFileHandle handle, ref CommTimeouts timeouts);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetCommModemStatus(SafeFileHandle handle, out uint status);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool EscapeCommFunction(SafeFileHandle handle, uint function);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ClearCommError(SafeFileHandle handle, out uint errors, out ComStat stat);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PurgeComm(SafeFileHandle handle, uint flags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool ReadFile(SafeFileHandle handle, byte* buffer, uint count, out uint read, NativeOverlapped* overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool WriteFile(SafeFileHandle handle, byte* buffer, uint count, out uint written, NativeOverlapped* overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool GetOverlappedResult(SafeFileHandle handle, NativeOverlapped* overlapped, out uint transferred, bool wait);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelIo(SafeFileHandle handle);
    }
}
