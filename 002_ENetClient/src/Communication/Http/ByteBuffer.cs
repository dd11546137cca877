/*
 * Holds a growable byte array behind synchronized methods so data can be appended in pieces and
 * consumed from the front. Every append, removal or clear builds a new array and swaps the
 * reference, so an array handed out earlier by GetBytes is changed only by an in-place
 * ReplaceBytes. ReadLine and ShowLine find the first CRLF, which lets line-based parsers take one
 * line at a time while later bytes wait in the buffer.
 */
using System;

namespace ENetClient.Communication.Http
{
    public class ByteBuffer
    {
        private const byte CR_BYTE = 13;
        private const byte LF_BYTE = 10;
        private byte[] m_buffer = new byte[0];

        public ByteBuffer()
        {
        }

        /// <summary>
        /// MethodImplOptions.Synchronized locks on the instance for each of these members, so one
        /// thread's append cannot interleave with another's read or removal on the same buffer.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void SetBytes(params byte[] bytes)
        {
            // Keeps the caller's array itself rather than a copy, so the caller's later writes to
            // that array show through here until the next change replaces the reference.
            this.m_buffer = bytes;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void AddBytes(params byte[] bytes)
        {
            this.AddBytesCounted(bytes.Length, bytes);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void AddBytesCounted(int length, params byte[] bytes)
        {
            // Copies from the start of bytes; a length larger than the array is cut down by the
            // overload below.
            this.AddBytesCounted(0, length, bytes);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void AddBytesCounted(int offset, int length, params byte[] bytes)
        {
            // A negative offset is treated as 0 rather than rejected.
            if (offset < 0)
            {
                offset = 0;
            }
            var bytesLength = bytes.Length;
            // When the requested range runs past the end, only the available tail is taken: 10
            // source bytes, offset 4 and length 8 give length 6. An offset past the end makes
            // length negative, and nothing is appended.
            if (bytesLength < length + offset)
            {
                length = bytesLength - offset;
                if (length < 0)
                {
                    return;
                }
            }
            var myLength = this.m_buffer.Length;
            // An empty buffer just gets a fresh array of the appended bytes, with no old contents
            // to copy.
            if (myLength == 0)
            {
                this.m_buffer = new byte[length];
                Array.Copy(bytes, offset, this.m_buffer, 0, length);
            }
            else
            {
                // Otherwise a new array of old length plus length is filled with the old bytes and
                // then the new ones. Each append copies the whole buffer, so its cost grows with
                // the buffer's size.
                var newArray = (new byte[myLength + length]);
                Array.Copy(this.m_buffer, 0, newArray, 0, myLength);
                Array.Copy(bytes, offset, newArray, myLength, length);
                this.m_buffer = newArray;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void RemoveAnteriorBytes(int count)
        {
            // Zero or negative counts leave the buffer unchanged.
            if (count <= 0)
            {
                return;
            }
            // Removing as many bytes as are held, or more, empties the buffer instead of failing.
            if (count >= this.m_buffer.Length)
            {
                this.Clear();
                return;
            }
            // Keeps the tail after the first count bytes: with 10 bytes held, count 3 leaves bytes
            // 3..9 as a 7-byte array.
            var newArray = (new byte[(this.m_buffer.Length - count)]);
            Array.Copy(this.m_buffer, count, newArray, 0, newArray.Length);
            this.m_buffer = newArray;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void ReplaceBytes(int offset, int count, params byte[] bytes)
        {
            // Swaps count bytes at offset for the given bytes, so the buffer length changes by
            // bytes.Length minus count.
            var bytesLength = bytes.Length;
            var thisLength = this.m_buffer.Length;
            // Equal sizes overwrite in place when the range fits inside the current array.
            if (count == bytesLength)
            {
                if (thisLength >= offset + bytesLength)
                {
                    Array.Copy(bytes, 0, this.m_buffer, offset, bytesLength);
                }
                else
                {
                    // If the range runs past the end, the buffer is cut at offset and extended to
                    // offset + bytes.Length: with 5 bytes held, offset 4 and two bytes, the result
                    // is a 6-byte array.
                    var newArray = (new byte[offset + bytesLength]);
                    Array.Copy(this.m_buffer, 0, newArray, 0, offset);
                    Array.Copy(bytes, 0, newArray, offset, bytesLength);
                    this.m_buffer = newArray;
                }
            }
            else
            {
                // Different sizes rebuild the array from the prefix before offset, then the new
                // bytes, then everything after offset + count: 10 bytes held, offset 2, count 3
                // and 5 new bytes give 2 + 5 + 5 = 12.
                var newArray = (new byte[(thisLength - count) + bytesLength]);
                Array.Copy(this.m_buffer, 0, newArray, 0, offset);
                Array.Copy(bytes, 0, newArray, offset, bytesLength);
                Array.Copy(this.m_buffer, offset + count, newArray, offset + bytesLength, this.m_buffer.Length - offset - count);
                this.m_buffer = newArray;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Clear()
        {
            this.m_buffer = new byte[0];
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public byte[] GetBytes()
        {
            // Returns the internal array itself, not a copy, so a caller that writes into it
            // changes the buffer's contents.
            return this.m_buffer;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public bool HasBytes()
        {
            return this.m_buffer.Length != 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public int IndexOf(byte testByte)
        {
            // Linear scan for the first occurrence only; -1 means the byte is absent or the buffer
            // is empty.
            var length = this.m_buffer.Length;
            for (var i = 0; i < length; i++)
            {
                if (this.m_buffer[i] == testByte)
                {
                    return i;
                }
            }
            return -1;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public byte[] ReadLine()
        {
            // Stops one short of the end because a match needs CR at i and LF at i + 1, so a
            // buffer of 0 or 1 byte never yields a line.
            var length = this.m_buffer.Length - 1;
            for (int i = 0; i < length; i++)
            {
                if (this.m_buffer[i] == CR_BYTE && this.m_buffer[i + 1] == LF_BYTE)
                {
                    // A leading CRLF is a blank line. It is consumed and an empty array is
                    // returned, which callers tell apart from null, meaning no complete line yet.
                    if (i == 0)
                    {
                        this.RemoveAnteriorBytes(2);
                        return new byte[0];
                    }
                    var newArray = new byte[i];
                    Array.Copy(this.m_buffer, 0, newArray, 0, i);
                    // Drops the line and its two-byte terminator: for "AB\r\nC" the result is
                    // "AB", and "C" stays buffered.
                    this.RemoveAnteriorBytes(i + 2);
                    return newArray;
                }
            }
            // Null means no CRLF has arrived yet, so the partial line stays buffered for the next
            // append.
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public byte[] ShowLine()
        {
            // Same search as ReadLine, but it leaves the buffer untouched so a caller can peek at
            // whether a line or a blank line is waiting.
            var length = this.m_buffer.Length - 1;
            for (int i = 0; i < length; i++)
            {
                if (this.m_buffer[i] == ByteBuffer.CR_BYTE && this.m_buffer[i + 1] == ByteBuffer.LF_BYTE)
                {
                    if (i == 0)
                    {
                        return new byte[0];
                    }
                    var newArray = new byte[i];
                    Array.Copy(this.m_buffer, 0, newArray, 0, i);
                    return newArray;
                }
            }
            return null;
        }
    }

}
