/*
 * Defines an exception that carries only a caller-supplied message.
 */
using System;

namespace brabevex.LinMonitor
{
    public class FirmwareVersionException : Exception
    {
        /// <summary>
        /// The message goes straight to Exception; no error code is stored.
        /// </summary>
        public FirmwareVersionException(string message)
            : base(message)
        {
        }
    }
}
