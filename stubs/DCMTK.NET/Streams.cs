// Stand-in for DCMTK.NET (the .NET wrapper of the DICOM toolkit DCMTK): memory input and output streams.
using System;
using System.Runtime.InteropServices;

namespace DCMTK.NET
{
    /// <summary>Where a read takes its bytes from.</summary>
    public abstract class DcmInputStream : IDisposable
    {
        internal abstract ByteSource GetBytes();

        public virtual void Dispose() { }
    }

    /// <summary>Reads from a block of memory the caller owns (DCMTK's DcmInputBufferStream).</summary>
    public class DcmInputBufferStream : DcmInputStream
    {
        private IntPtr _buffer;
        private long _length;
        private bool _eos;

        public void setBuffer(IntPtr buffer, int length)
        {
            _buffer = buffer;
            _length = length < 0 ? 0 : length;
        }

        /// <summary>Marks the buffer as all of the input.</summary>
        public void setEos() { _eos = true; }

        internal override ByteSource GetBytes()
        {
            return new ByteSource(_buffer, _buffer == IntPtr.Zero ? 0 : _length);
        }
    }

    /// <summary>Where a write puts its bytes.</summary>
    public abstract class DcmOutputStream : IDisposable
    {
        /// <summary>Appends bytes; false when they don't fit.</summary>
        internal abstract bool Write(byte[] data, int offset, int count);

        internal abstract uint tell();

        public virtual void Dispose() { }
    }

    /// <summary>Writes into a block of memory of a fixed size (DCMTK's DcmOutputBufferStream).</summary>
    public class DcmOutputBufferStream : DcmOutputStream
    {
        private readonly IntPtr _buffer;
        private readonly int _size;
        private int _written;

        public DcmOutputBufferStream(IntPtr buffer, int size)
        {
            _buffer = buffer;
            _size = size;
        }

        internal override bool Write(byte[] data, int offset, int count)
        {
            if (_buffer == IntPtr.Zero || count > _size - _written)
                return false;
            Marshal.Copy(data, offset, _buffer + _written, count);
            _written += count;
            return true;
        }

        internal override uint tell() { return (uint)_written; }

    }

    /// <summary>Bytes in memory, read with bounds checks: unmanaged memory or a pinned array.</summary>
    internal sealed class ByteSource
    {
        private readonly IntPtr _p;
        private readonly byte[] _array;
        public readonly long Length;

        public ByteSource(IntPtr p, long length)
        {
            _p = p;
            Length = length;
        }

        public ByteSource(byte[] array)
        {
            _array = array;
            Length = array.Length;
        }

        public byte this[long pos]
        {
            get
            {
                if (pos < 0 || pos >= Length)
                    throw new IndexOutOfRangeException();
                return _array != null ? _array[pos] : Marshal.ReadByte(_p, (int)pos);
            }
        }

        public ushort U16(long pos)
        {
            return (ushort)(this[pos] | (this[pos + 1] << 8));
        }

        public uint U32(long pos)
        {
            return (uint)(this[pos] | (this[pos + 1] << 8) | (this[pos + 2] << 16) | (this[pos + 3] << 24));
        }

        public byte[] Copy(long pos, long count)
        {
            if (pos < 0 || count < 0 || pos + count > Length)
                throw new IndexOutOfRangeException();
            var result = new byte[count];
            if (count == 0)
                return result;
            if (_array != null)
                Buffer.BlockCopy(_array, (int)pos, result, 0, (int)count);
            else
                Marshal.Copy(new IntPtr(_p.ToInt64() + pos), result, 0, (int)count);
            return result;
        }
    }
}
