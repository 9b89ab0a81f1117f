using System;

namespace brabevex.LinMonitor
{
    // Represents an error that has occurred on a device.
    public class DeviceException : Exception
    {
        // Stores the error code.
        private ErrorCode m_error;

        // Initializes the exception.
        public DeviceException(ErrorCode error)
            : base(Board.ErrorToMessage(error))
        {
            m_error = error;
        }

        // Returns the device's error code.
        public ErrorCode ErrorCode
        {
            get { return m_error; }
        }
    }
}
