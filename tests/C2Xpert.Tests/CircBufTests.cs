/*
 * Checks that CircBuf returns written bytes in order when a write wraps past the end of its
 * 10-byte store.
 */
using C2Xpert;
using Xunit;

namespace C2Xpert.Tests
{
    public class CircBufTests
    {
        [Fact]
        public void BytesComeBackInOrderAcrossTheWrap()
        {
            CircBuf buf = new CircBuf(10);
            byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 };
            byte[] read = new byte[13];

            buf.Write(data, 0, 7);
            Assert.Equal(3, buf.Free());
            Assert.Equal(7, buf.LoadFlat());
            buf.Read(read, 0, 7);

            // These 6 bytes run past the end of the buffer.
            buf.Write(data, 7, 6);
            Assert.Equal(4, buf.Free());
            // LoadFlat gives only the bytes that can be read in one piece, so after the wrap the 6
            // bytes are read in two parts: flat bytes first, then the 6 - flat that remain.
            int flat = buf.LoadFlat();
            Assert.InRange(flat, 1, 5);
            buf.Read(read, 7, flat);
            Assert.Equal(6 - flat, buf.LoadFlat());
            buf.Read(read, 7 + flat, 6 - flat);

            Assert.Equal(data, read);
            Assert.Equal(10, buf.Free());
            Assert.Equal(0, buf.LoadFlat());
        }
    }
}
