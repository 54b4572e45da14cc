using System;
using System.Runtime.Serialization;

namespace Telmevio.Mitano.Configuration.Service.SerialPort
{
    /// <summary>
    /// Исключения
    /// </summary>
    [Serializable]
    public class GsmException : Exception
    {
        private readonly GsmErrorClass _errorClass;

        private readonly int _errorCode = -1;

        public GsmException()
        {
        }

        public GsmException(string message) : base(message)
        {
        }

        public GsmException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected GsmException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _errorClass = (GsmErrorClass)info.GetValue("_errorClass", typeof(GsmErrorClass));
            _errorCode = (int)info.GetValue("_errorCode", typeof(int));
        }


        public GsmException(string message, GsmErrorClass errorClass) : base(message)
        {
            _errorClass = errorClass;
        }

        public GsmException(string message, GsmErrorClass errorClass, int errorCode) : base(message)
        {
            _errorClass = errorClass;
            _errorCode = errorCode;
        }

        public GsmException(string message, GsmErrorClass errorClass, int errorCode, Exception innerException) :
            base(message, innerException)
        {
            _errorClass = errorClass;
            _errorCode = errorCode;
        }

        public int GetErrorCode()
        {
            return _errorCode;
        }

        public GsmErrorClass GetErrorClass()
        {
            return _errorClass;
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("_errorClass", _errorClass);
            info.AddValue("_errorCode", _errorCode);
        }
    }
}
