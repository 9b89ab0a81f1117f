/*
 * Abstract byte-stream port. Subclasses implement the open state, reading, writing, the pending
 * byte count and disposal, and call OnDataReceived to raise DataReceived for listeners.
 */
using System;

namespace brabevex
{
    namespace Stm32
    {
        abstract class Port : IDisposable
        {
            #region Events

            public event EventHandler<EventArgs> DataReceived;

            #endregion

            #region Protected functions

            protected void OnDataReceived()
            {
                // Raises DataReceived with EventArgs.Empty, or does nothing when no handler is
                // attached.
                if (this.DataReceived != null)
                    DataReceived(this, EventArgs.Empty);
            }

            #endregion

            #region Disposable

            public abstract void Dispose();

            #endregion

            #region Properties

            public abstract string PortName
            {
                get;
            }

            #endregion

            #region Functions

            public abstract Int32 Read(Byte[] buf);

            public abstract void Write(Byte[] buf);

            public abstract Int32 BytesToRead
            {
                get;
            }

            public abstract Boolean IsOpen
            {
                get;
            }

            #endregion
        }
    }
}
