using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// The file encryption of the local store, shared by the provider (writes the store), the viewer and
/// DecryptFiles (read it). An encrypted file is the prefix followed by the data, the whole of it
/// XORed with an AES-256 counter-mode key stream (AES key = SHA-256 of the login key, counter =
/// 16-byte block number from the file start), so any byte can be read or written at any offset.
/// A file whose first bytes decrypt to the prefix belongs to the current key (CheckFile).
/// </summary>
public class Crypto
{
    /// <summary>The prefix the provider and DecryptFiles put before the data.</summary>
    public const string DefaultPrefix = "ZALVOVEL";

    public static readonly Crypto Instance = new Crypto();

    private volatile byte[] _aesKey;

    public byte[] Prefix { get; private set; } = new byte[0];

    public bool HasKey => _aesKey != null;

    /// <summary>A null key clears the key, so no file checks and nothing is encrypted.</summary>
    public void Init(byte[] key, byte[] prefix)
    {
        Prefix = prefix ?? new byte[0];
        if (key == null || key.Length == 0)
        {
            _aesKey = null;
            return;
        }
        using (var sha = SHA256.Create())
            _aesKey = sha.ComputeHash(key);
    }

    /// <summary>The login reply's key string, with the default prefix.</summary>
    public void SetKey(string key)
    {
        Init(string.IsNullOrEmpty(key) ? null : Encoding.ASCII.GetBytes(key), Encoding.ASCII.GetBytes(DefaultPrefix));
    }

    internal ICryptoTransform CreateTransform()
    {
        var key = _aesKey;
        if (key == null)
            throw new CryptographicException("No encryption key is set");
        using (var aes = Aes.Create())
        {
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            return aes.CreateEncryptor(key, null);
        }
    }

    /// <summary>XORs count bytes of buffer with the key stream of the file offset position.</summary>
    internal static void Transform(ICryptoTransform transform, byte[] buffer, int offset, int count, long position)
    {
        if (count <= 0)
            return;
        var firstBlock = position / 16;
        var blocks = (int)((position + count - 1) / 16 - firstBlock + 1);
        var counters = new byte[blocks * 16];
        for (var i = 0; i < blocks; i++)
        {
            var n = firstBlock + i;
            for (var b = 0; b < 8; b++)
                counters[i * 16 + b] = (byte)(n >> (8 * b));
        }
        var stream = new byte[counters.Length];
        transform.TransformBlock(counters, 0, counters.Length, stream, 0);
        var skip = (int)(position % 16);
        for (var i = 0; i < count; i++)
            buffer[offset + i] ^= stream[skip + i];
    }

    /// <summary>True when the file exists and starts with the prefix under the current key.</summary>
    public bool CheckFile(string fileName)
    {
        if (_aesKey == null || string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            return false;
        try
        {
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return CheckPrefix(fs);
        }
        catch (IOException)
        {
            return false;
        }
    }

    private bool CheckPrefix(Stream stream)
    {
        var prefix = Prefix;
        if (stream.Length < prefix.Length)
            return false;
        var head = new byte[prefix.Length];
        stream.Seek(0, SeekOrigin.Begin);
        var read = 0;
        while (read < head.Length)
        {
            var n = stream.Read(head, read, head.Length - read);
            if (n <= 0) return false;
            read += n;
        }
        using (var transform = CreateTransform())
            Transform(transform, head, 0, head.Length, 0);
        for (var i = 0; i < head.Length; i++)
            if (head[i] != prefix[i])
                return false;
        return true;
    }

    /// <summary>
    /// Decrypts the data of a file into an HGlobal buffer (the caller frees it). A size above zero
    /// limits the bytes read; size then holds the bytes in the buffer. Returns IntPtr.Zero when the
    /// file is not one of the current key.
    /// </summary>
    public IntPtr Decrypt(string fileName, ref int size)
    {
        if (_aesKey == null)
            return IntPtr.Zero;
        using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            if (!CheckPrefix(fs))
                return IntPtr.Zero;
            var dataLength = fs.Length - Prefix.Length;
            var count = (int)(size > 0 ? Math.Min(size, dataLength) : dataLength);
            var data = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = fs.Read(data, read, count - read);
                if (n <= 0) break;
                read += n;
            }
            using (var transform = CreateTransform())
                Transform(transform, data, 0, read, Prefix.Length);
            var result = Marshal.AllocHGlobal(Math.Max(read, 1));
            Marshal.Copy(data, 0, result, read);
            size = read;
            return result;
        }
    }

    /// <summary>
    /// Encrypts a buffer in place; its first Prefix.Length bytes are left free by the caller and
    /// get the prefix, the data follows.
    /// </summary>
    public void Encrypt(IntPtr buffer, int size)
    {
        var data = new byte[size];
        Marshal.Copy(buffer, data, 0, size);
        Buffer.BlockCopy(Prefix, 0, data, 0, Math.Min(Prefix.Length, size));
        using (var transform = CreateTransform())
            Transform(transform, data, 0, size, 0);
        Marshal.Copy(data, 0, buffer, size);
    }

    /// <summary>Writes an unmanaged buffer to an open file (the managed form of kernel32 WriteFile).</summary>
    public static bool WriteFile(SafeFileHandle handle, IntPtr buffer, int size, out int written, IntPtr overlapped)
    {
        var data = new byte[size];
        Marshal.Copy(buffer, data, 0, size);
        var fs = new FileStream(handle, FileAccess.Write, 1);
        fs.Write(data, 0, size);
        fs.Flush();
        // The handle belongs to the caller's stream, which closes it.
        GC.SuppressFinalize(fs);
        written = size;
        return true;
    }
}

/// <summary>
/// A seekable stream over an encrypted file: Position and Length count the data only, the prefix
/// is written when an empty stream is opened for writing and skipped when reading.
/// </summary>
public class CryptStream : Stream
{
    private readonly Stream _stream;
    private readonly CryptoStreamMode _mode;
    private readonly bool _closeStream;
    private readonly ICryptoTransform _transform;
    private readonly int _prefixLength;

    public CryptStream(Stream stream, CryptoStreamMode mode, bool closeStream = true)
    {
        _stream = stream;
        _mode = mode;
        _closeStream = closeStream;
        _transform = Crypto.Instance.CreateTransform();
        var prefix = Crypto.Instance.Prefix;
        _prefixLength = prefix.Length;
        if (mode == CryptoStreamMode.Write && stream.CanSeek && stream.Length == 0)
        {
            var head = (byte[])prefix.Clone();
            Crypto.Transform(_transform, head, 0, head.Length, 0);
            stream.Write(head, 0, head.Length);
        }
        else if (stream.CanSeek && stream.Position < _prefixLength)
        {
            stream.Position = _prefixLength;
        }
    }

    public override bool CanRead => _mode == CryptoStreamMode.Read && _stream.CanRead;
    public override bool CanSeek => _stream.CanSeek;
    public override bool CanWrite => _mode == CryptoStreamMode.Write && _stream.CanWrite;
    public override long Length => Math.Max(0, _stream.Length - _prefixLength);

    public override long Position
    {
        get => _stream.Position - _prefixLength;
        set => _stream.Position = value + _prefixLength;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        switch (origin)
        {
            case SeekOrigin.Begin: Position = offset; break;
            case SeekOrigin.Current: Position += offset; break;
            default: Position = Length + offset; break;
        }
        return Position;
    }

    public override void SetLength(long value)
    {
        _stream.SetLength(value + _prefixLength);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var position = _stream.Position;
        var read = _stream.Read(buffer, offset, count);
        Crypto.Transform(_transform, buffer, offset, read, position);
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        var data = new byte[count];
        Buffer.BlockCopy(buffer, offset, data, 0, count);
        Crypto.Transform(_transform, data, 0, count, _stream.Position);
        _stream.Write(data, 0, count);
    }

    public override void Flush()
    {
        _stream.Flush();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (_stream.CanWrite)
                _stream.Flush();
            if (_closeStream)
                _stream.Dispose();
            _transform.Dispose();
        }
        base.Dispose(disposing);
    }
}
