namespace TcpServerConnection
{
    public enum RegisterOperationTypes : byte
    {
        Read = 24, //0x18,
        Write = 23, // 0x17
        /// <summary>
        /// Each error code is its operation code with the high bit set: 24 + 128 = 152.
        /// </summary>
        ReadError = 152, // 98h,
        WriteError = 151 //97H
    }
}
