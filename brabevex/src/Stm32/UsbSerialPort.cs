/*
 * Wraps a System.IO.Ports serial port as a Port, queueing outgoing bytes and sending them in
 * asynchronous chunks so that Write returns without waiting for the device. Write appends to a
 * shared byte queue under a lock, then BeginWrite takes a chunk and starts an asynchronous write.
 * WriteCallback ends that write, clears the pending flag and calls BeginWrite again, so at most
 * one write is in flight until the queue drains. A failed write sets an error flag and empties the
 * queue, and the next IsOpen check closes the port. Reads go straight to the serial port, and its
 * data-received event is forwarded through OnDataReceived.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace brabevex.Stm32
{
    internal class UsbSerialPort : Port
    {
        private SerialPort m_port;
        /// <summary>
        /// Guards the queue and both flags, which are touched both by callers and by the
        /// asynchronous write callback.
        /// </summary>
        private object m_lock;
        private Queue<byte> m_write_buffer;
        private bool m_pending_write;
        private bool m_io_error;

        public UsbSerialPort(string port)
        {
            m_port = new SerialPort(port);
            // The handler is attached before Open so that no receive event can fire unhandled. If
            // Open throws, the constructor fails and no object is produced.
            m_port.DataReceived += new SerialDataReceivedEventHandler(m_port_DataReceived);
            m_port.Open();

            m_lock = new object();
            m_write_buffer = new Queue<byte>();
            m_pending_write = false;
            m_io_error = false;
        }

        public override void Dispose()
        {
            // Gives queued bytes up to two seconds to go out before closing. After that the port
            // is closed anyway, and any bytes still queued are never sent.
            WaitForEmptyWriteBuffer();
            if (m_port != null)
            {
                try
                {
                    m_port.Close();
                }
                catch
                {
                }

                try
                {
                    m_port.Dispose();
                }
                catch
                {
                }

                // Nulling the field makes a second Dispose skip the close, although
                // WaitForEmptyWriteBuffer still runs first.
                m_port = null;
            }
        }

        public override string PortName
        {
            get { return m_port.PortName; }
        }

        public override bool IsOpen
        {
            get
            {
                lock (m_lock)
                {
                    // The flag is cleared before Close, so it stays cleared even if Close throws.
                    // m_port.IsOpen below then reports whatever state the close left.
                    if (m_io_error)
                    {
                        try
                        {
                            m_io_error = false;
                            m_port.Close();
                        }
                        catch
                        {
                        }
                    }
                }

                return m_port.IsOpen;
            }
        }

        private void WaitForEmptyWriteBuffer()
        {
            DateTime t1 = DateTime.Now.AddSeconds(2f);
            // Polls every millisecond and holds the lock only for the check, so the write callback
            // can still take the lock and progress meanwhile.
            while (DateTime.Now < t1)
            {
                lock (m_lock)
                {
                    if ((m_pending_write == false) && (m_write_buffer.Count == 0))
                    {
                        return;
                    }
                }

                System.Threading.Thread.Sleep(1);
            }
        }

        public override void Write(byte[] buf)
        {
            // Reading IsOpen first means that a write following a failed asynchronous write closes
            // the port and throws instead of queueing more bytes.
            if (IsOpen == false)
            {
                throw new InvalidOperationException();
            }

            lock (m_lock)
            {
                for (int i = 0; i < buf.Length; i++)
                {
                    m_write_buffer.Enqueue(buf[i]);
                }
            }

            // Called outside the lock. If a write is already in flight, this returns at once and
            // the callback picks up the new bytes.
            BeginWrite();
        }

        public override int Read(byte[] buf)
        {
            return m_port.Read(buf, 0, buf.Length);
        }

        public override int BytesToRead
        {
            get { return m_port.BytesToRead; }
        }

        private void m_port_DataReceived(object sender,
                                         SerialDataReceivedEventArgs e)
        {
            OnDataReceived();
        }

        private void BeginWrite()
        {
            byte[] buf;

            lock (m_lock)
            {
                if (m_write_buffer.Count == 0)
                {
                    // Nothing to send.
                    return;
                }

                if (m_pending_write == true)
                {
                    // We already have a write operation in progress.
                    return;
                }

                m_pending_write = true;

                // For example, 2000 queued bytes go out as a 1023-byte chunk, then 977 bytes from
                // the callback.
                if (m_write_buffer.Count > 1023)
                {
                    // Must write at most 1023 bytes because this driver is crap.
                    buf = new byte[1023];
                }
                else
                {
                    // For example, 128 queued bytes give a 127-byte chunk, and the last byte
                    // follows in the next write. 130 bytes are sent whole.
                    if ((m_write_buffer.Count % 64) == 0)
                    {
                        // NOTE: This driver is crap and won't send data if we are
                        // going to send exactly 64, 128, 192 or 256 bytes.
                        // So we'll just send one fewer byte then to avoid
                        // accidently hitting one of those sizes.
                        buf = new byte[m_write_buffer.Count-1];
                    }
                    else
                    {
                        buf = new byte[m_write_buffer.Count];
                    }
                }

                for (int i = 0; i < buf.Length; i++)
                {
                    buf[i] = m_write_buffer.Dequeue();
                }
            }

            // The chunk is already dequeued, so if BeginWrite throws those bytes are lost. The
            // flag is reset so later writes can start. When this was called from WriteCallback,
            // the exception lands in that method's catch.
            try
            {
                m_port.BaseStream.BeginWrite(buf, 0, buf.Length, new AsyncCallback(WriteCallback), null);
            }
            catch
            {
                lock (m_lock)
                {
                    m_pending_write = false;
                }

                throw;
            }
        }

        private void WriteCallback(IAsyncResult ar)
        {
            try
            {
                // The flag is cleared before BeginWrite so that call is not rejected as a write
                // already in progress.
                m_port.BaseStream.EndWrite(ar);

                lock (m_lock)
                {
                    m_pending_write = false;
                }

                // Check if there is more stuff to write.
                BeginWrite();
            }
            catch (Exception)
            {
                lock (m_lock)
                {
                    m_pending_write = false;
                    // Any failure, including one thrown by the chained BeginWrite, marks the port
                    // to be closed at the next IsOpen check.
                    m_io_error = true;

                    // Discard all pending writes.
                    m_write_buffer.Clear();
                }
            }
        }
        
    }
}
