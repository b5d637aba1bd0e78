// Stand-in for the programmer SDK's exception type and error codes (namespace ViperExceptions).
using System;

namespace ViperExceptions
{
    public enum ErrorCodes
    {
        DRIVER_ENABLE_REQUIRED,
        SPI_RUNTIME_ERROR,
        SPI_VERIFY_FAILED,
        SPI_ID_ERROR,
        SPI_ERASE_FAILED,
        UnrecoverableError,
        EraseDeviceError,
    }

    public class ViperException : Exception
    {
        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}
