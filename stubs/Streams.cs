// Stand-in for the Windows Bluetooth LE API and the devices in the air: the buffers that carry the
// bytes (Windows.Storage.Streams, Windows.Security.Cryptography) and the event handler type
// (Windows.Foundation) of the Windows Runtime.
using System.Collections.Generic;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    internal class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }
    }

    public class DataWriter
    {
        private readonly List<byte> bytes = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(bytes.ToArray());
            bytes.Clear();
            return buffer;
        }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = (byte[])((ByteBuffer)buffer).Bytes.Clone();
        }
    }
}

namespace Windows.Networking.Sockets
{
}
