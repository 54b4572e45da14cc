using System;

namespace Telmevio.Mitano.Configuration.Service.SerialPort
{
    public abstract class Port : IDisposable
    {
        protected bool IsInterrupted;

        /// <summary>
        /// CTS - это флаг CTS  ожидает сигнал clear-to-send  (готовность к прказу с той строны(DTR модема)) 
        /// </summary>
        public abstract bool CtsHolding { get; }

        /// <summary>
        /// Стату сигнала ГОТОВ ПЕРЕДАТАЬ/ГОТОВ ПРИНЯТЬ (DTR) (флаг DTR - для установки и получения значения DTR). 
        /// </summary>
        public abstract bool DtrEnable { get; set; }
        public abstract bool RtsEnable { get; set; }
        public abstract int ReadTimeout { get; set; }
        public abstract int WriteTimeout { get; set; }

        /// <summary>
        /// Имя устройства
        /// </summary>
        public string Device { get; protected set; }

        public abstract bool Wait(TimeSpan timeout);

        public abstract int ReadByte();

        public abstract byte[] Read(int timeout);

        public abstract void Write(byte[] buffer, int offset, int count);

        public abstract void DiscardInBuffer();

        protected abstract void DisposePort();

        public void Interrupt()
        {
            IsInterrupted = true;
        }

        void IDisposable.Dispose()
        {
            DisposePort();
        }
    }
}
