using System.IO;

namespace lornetec.HisInfoPostNet2
{
    /// <summary>
    /// Builds the review server's frames: values are written little-endian, one after another,
    /// and the buffer grows past the size it was allocated with.
    /// </summary>
    public class ByteBuffer
    {
        private readonly MemoryStream stream;

        private ByteBuffer(int capacity)
        {
            this.stream = new MemoryStream(capacity);
        }

        public static ByteBuffer Allocate(int capacity)
        {
            return new ByteBuffer(capacity);
        }

        public void WriteUshort(ushort value)
        {
            this.stream.WriteByte((byte)(value & 0xFF));
            this.stream.WriteByte((byte)(value >> 8));
        }

        public void WriteBytes(byte[] bytes)
        {
            this.stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The bytes written so far, without the unused capacity.
        /// </summary>
        public byte[] ToArray()
        {
            return this.stream.ToArray();
        }
    }
}
