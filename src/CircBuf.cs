using System;

namespace C2Xpert
{
    /// <summary>
    /// Byte ring buffer between one writer thread and one reader thread. Only the writer moves the
    /// write position and only the reader the read position; one spare byte tells full from empty.
    /// </summary>
    public class CircBuf
    {
        private byte[] _buffer;
        private volatile int _readPos;
        private volatile int _writePos;

        public CircBuf(int size)
        {
            _buffer = new byte[size + 1];
        }

        /// <summary>
        /// Number of bytes that can be written.
        /// </summary>
        public int Free()
        {
            return _buffer.Length - 1 - Load();
        }

        /// <summary>
        /// Number of bytes readable in one piece from the read position, up to the buffer's end.
        /// </summary>
        public int LoadFlat()
        {
            return Math.Min(Load(), _buffer.Length - _readPos);
        }

        public void Write(byte[] data, int offset, int count)
        {
            int writePos = _writePos;
            int first = Math.Min(count, _buffer.Length - writePos);
            Buffer.BlockCopy(data, offset, _buffer, writePos, first);
            Buffer.BlockCopy(data, offset + first, _buffer, 0, count - first);
            _writePos = (writePos + count) % _buffer.Length;
        }

        public void Read(byte[] buffer, int offset, int count)
        {
            int readPos = _readPos;
            int first = Math.Min(count, _buffer.Length - readPos);
            Buffer.BlockCopy(_buffer, readPos, buffer, offset, first);
            Buffer.BlockCopy(_buffer, 0, buffer, offset + first, count - first);
            _readPos = (readPos + count) % _buffer.Length;
        }

        private int Load()
        {
            return (_writePos - _readPos + _buffer.Length) % _buffer.Length;
        }
    }
}
