// Stand-in for Windows' Bluetooth LE API (Windows.Storage.Streams): byte buffers for GATT values.
using System;
using System.IO;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length => (uint)Bytes.Length;
    }

    public class DataWriter
    {
        private readonly MemoryStream stream = new MemoryStream();

        public void WriteBytes(byte[] value)
        {
            stream.Write(value, 0, value.Length);
        }

        public IBuffer DetachBuffer()
        {
            ByteBuffer buffer = new ByteBuffer(stream.ToArray());
            stream.SetLength(0);
            return buffer;
        }
    }

    public class DataReader
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            // Only buffers made by this stub's DataWriter get past the cast, whereas the Windows
            // DataReader reads any IBuffer.
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}
