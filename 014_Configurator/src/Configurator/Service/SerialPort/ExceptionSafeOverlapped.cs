using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Telmevio.Mitano.Configuration.Service.SerialPort
{
    internal class ExceptionSafeOverlapped : IDisposable
    {
        public ExceptionSafeOverlapped()
        {
            try {
                Event = new ManualResetEvent(false);
            } catch (WaitHandleCannotBeOpenedException ex) {
                throw new GsmException("error creating event", GsmErrorClass.OsError, Marshal.GetLastWin32Error(), ex);
            }
            _overlapped = new Overlapped(0, 0, Event.SafeWaitHandle.DangerousGetHandle(), null);
        }

        public ManualResetEvent Event { get; private set; }

        public unsafe NativeOverlapped* NativeOverlapped(object userData)
        {
            if (_nativeOverlapped != null) {
                                   return null;
            }
            return _nativeOverlapped = _overlapped.Pack(null, userData);
        }

        private readonly Overlapped _overlapped;

        private unsafe NativeOverlapped* _nativeOverlapped;

        unsafe void IDisposable.Dispose()
        {
            if (_nativeOverlapped != null) {
                Overlapped.Free(_nativeOverlapped);
                _nativeOverlapped = null;
            }
            if (Event != null) {
                Event.Dispose();
                Event = null;
            }
        }
    }
}
