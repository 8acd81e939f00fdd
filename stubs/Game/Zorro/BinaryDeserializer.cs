// Stands in for the game's Zorro.Core.Serizalization.BinaryDeserializer: reads little-endian values from a byte buffer.
using System;
using System.Text;
using Unity.Collections;

namespace Zorro.Core.Serizalization
{
    /// <summary>
    /// Reads values from a byte array through one shared position cursor and checks the bounds
    /// before each read; Dispose swaps in an empty array and resets the cursor.
    /// </summary>
    public class BinaryDeserializer : IDisposable
    {
        public byte[] buffer;
        public int position;

        public BinaryDeserializer(byte[] data, Allocator allocator)
        {
            buffer = data ?? throw new ArgumentNullException(nameof(data));
        }

        private void Require(int count)
        {
            if (position + count > buffer.Length)
                throw new IndexOutOfRangeException("Read past the end of the buffer.");
        }

        public byte ReadByte()
        {
            Require(1);
            return buffer[position++];
        }

        public bool ReadBool() => ReadByte() != 0;

        public int ReadInt()
        {
            Require(4);
            int value = BitConverter.ToInt32(buffer, position);
            position += 4;
            return value;
        }

        public ulong ReadUlong()
        {
            Require(8);
            ulong value = BitConverter.ToUInt64(buffer, position);
            position += 8;
            return value;
        }

        public float ReadFloat()
        {
            Require(4);
            float value = BitConverter.ToSingle(buffer, position);
            position += 4;
            return value;
        }

        public string ReadString(Encoding encoding)
        {
            int length = ReadInt();
            if (length < 0) throw new FormatException("Negative string length.");
            Require(length);
            string value = encoding.GetString(buffer, position, length);
            position += length;
            return value;
        }

        public void Dispose()
        {
            buffer = Array.Empty<byte>();
            position = 0;
        }
    }
}
