// Stand-in for NModbus4's Modbus.SlaveException, written from its callers (ConfigService catches it).
using System;

namespace Modbus
{
    /// <summary>
    /// The slave answered with an exception reply: function code | 0x80 and an exception code
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte slaveAddress, byte functionCode, byte slaveExceptionCode)
            : base(string.Format("Slave {0}: function code {1} (0x{1:X2}), exception code {2}", slaveAddress, functionCode, slaveExceptionCode))
        {
            SlaveAddress = slaveAddress;
            FunctionCode = functionCode;
            SlaveExceptionCode = slaveExceptionCode;
        }

        public byte SlaveAddress { get; }

        /// <summary>The function code of the reply (the request's function code | 0x80)</summary>
        public byte FunctionCode { get; }

        public byte SlaveExceptionCode { get; }
    }
}
