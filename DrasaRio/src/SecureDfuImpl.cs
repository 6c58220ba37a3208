/*
 * Keeps a byte buffer with a read position and a saved mark, and computes CRC32 checksums over
 * parts of it. Each checksum is announced through an optional status callback.
 */
using System;

namespace DrasaRio
{
    public class ObjectInfo : ObjectChecksum
    {
        public int maxSize;
    }

    public class ObjectChecksum
    {
        public int offset;
        public int CRC32;
    }

    public class DataObject
    {
        public int Position;

        public Action<string> StatusMessageAction;

        public string StatusMessage
        {
            set
            {
                if (StatusMessageAction != null)
                    this.StatusMessageAction(value);
            }
        }

        /// <summary>
        /// Gives the count of bytes from Position to the end of Bytes, not the total length.
        /// </summary>
        public int Size
        {
            get { return Bytes.Length - Position; }
        }

        public byte[] Bytes;
        private int _mark = 0;

        public void Reset()
        {
            Position = 0;
            _mark = 0;
        }

        public void Mark()
        {
            _mark = Position;
        }

        public DataObject(byte[] bytes) {
            this.Bytes = bytes;
            Position = 0;
        }

        public uint ChecksumToPosition() {
            StatusMessage = $"Checksumming from {0:X} for {Position} bytes (to position)";
            return Checksum(0, Position);
        }

        public uint ChecksumFromMark(int size)
        {
            StatusMessage = $"Checksumming from {_mark:X} for {size} bytes (from mark)";
            // The length is capped at the bytes consumed since the mark: with mark 100, Position
            // 250 and size 200, it checksums 150 bytes starting at 100.
            return Checksum(_mark, System.Math.Min(Position - _mark, size));
        }

        public uint Checksum(int offset, int size) {
            uint crc32 = 0;
            var crc = new CRC32();

            // An offset outside the buffer skips the work and returns 0.
            if (offset >= 0 && offset < Bytes.Length)
            {
                var part = new byte[size];
                Array.Copy(Bytes, offset, part, 0, size);
                crc32 = crc.Update(part);
            }

            return crc32;
        }
    }
}
