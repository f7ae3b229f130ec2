/*
 * Uses one lock on the instance together with Monitor wait and pulse to coordinate readers,
 * writers and closing. head is the index of the oldest byte and count is the number of bytes
 * stored, so writes go to (head + count) modulo the capacity fixed at construction.
 */
using System;
using System.IO;
using System.Threading;

namespace PocketCloudAgent
{
    /// <summary>
    /// A pipe over a ring buffer: Write blocks while the buffer is full, Read blocks until there is
    /// data or the stream is closed, and returns 0 once it is closed and drained.
    /// </summary>
    public class CircularBufferStream : Stream
    {
        private byte[] buffer;
        private int head = 0;
        private int count = 0;
        private bool closed = false;

        public CircularBufferStream(int size)
        {
            buffer = new byte[size];
        }

        /// <summary>
        /// Stays true after closing until the remaining bytes are read.
        /// </summary>
        public override bool CanRead { get { return !closed || count > 0; } }
        public override bool CanWrite { get { return !closed; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] data, int offset, int length)
        {
            lock (this)
            {
                while (count == 0 && !closed)
                {
                    Monitor.Wait(this);
                }
                // May return fewer bytes than requested. For example, with size 8, head 6, count 4
                // and a request for 3, it reads indices 6, 7 and 0, leaving head 1 and count 1.
                int read = Math.Min(length, count);
                for (int i = 0; i < read; i++)
                {
                    data[offset + i] = buffer[(head + i) % buffer.Length];
                }
                head = (head + read) % buffer.Length;
                count -= read;
                // Wakes writers that are waiting for free space.
                Monitor.PulseAll(this);
                return read;
            }
        }

        public override void Write(byte[] data, int offset, int length)
        {
            lock (this)
            {
                while (length > 0)
                {
                    while (count == buffer.Length && !closed)
                    {
                        Monitor.Wait(this);
                    }
                    // Closing while a write waits throws even if earlier chunks were already
                    // stored; those bytes stay readable.
                    if (closed)
                    {
                        throw new ObjectDisposedException("CircularBufferStream");
                    }
                    // Copies as much as fits; for example, with size 8, count 6 and length 5, two
                    // bytes are written now and the loop waits for space for the other three.
                    int written = Math.Min(length, buffer.Length - count);
                    for (int i = 0; i < written; i++)
                    {
                        buffer[(head + count + i) % buffer.Length] = data[offset + i];
                    }
                    count += written;
                    offset += written;
                    length -= written;
                    Monitor.PulseAll(this);
                }
            }
        }

        /// <summary>
        /// Marks the stream closed and wakes every waiter: blocked readers drain the rest and then
        /// get 0, and blocked writers throw.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (this)
            {
                closed = true;
                Monitor.PulseAll(this);
            }
            base.Dispose(disposing);
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
