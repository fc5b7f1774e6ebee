/*
 * Wraps the winmm waveIn and waveOut calls that the recorder uses, and manages one device buffer
 * at a time through WaveBuffer. A WaveBuffer pins a managed byte array and keeps a WAVEHDR in
 * unmanaged memory. Queue fills in that header, prepares it and hands it to an open device. The
 * device then sets the Done flag when it has filled or played the bytes; IsDone and BytesRecorded
 * poll it. Unprepare releases the header from the device, and Dispose frees the pin and the header
 * memory. Check turns a nonzero MMRESULT into an exception, so a failed call stops the sequence.
 */
using System;
using System.Runtime.InteropServices;

namespace DraneRia.Audio
{
    /// <summary>
    /// The winmm waveIn/waveOut calls of the recorder. Devices are opened with CALLBACK_EVENT: the
    /// system signals the event each time a buffer is done.
    /// </summary>
    internal static class WaveNative
    {
        /// <summary>
        /// Passed as the device id so that the system picks a device that supports the format.
        /// </summary>
        public const int WAVE_MAPPER = -1;
        /// <summary>
        /// With this flag, the dwCallback argument of waveInOpen or waveOutOpen is an event handle,
        /// not a function pointer.
        /// </summary>
        public const int CALLBACK_EVENT = 0x50000;
        public const int MMSYSERR_NOERROR = 0;
        public const short WAVE_FORMAT_PCM = 1;

        /// <summary>
        /// Mirrors WAVEFORMATEX; sequential layout keeps the native field order. For PCM,
        /// nBlockAlign is nChannels * wBitsPerSample / 8 and nAvgBytesPerSec is nSamplesPerSec *
        /// nBlockAlign; for example, mono 16-bit at 8000 Hz gives 2 and 16000.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WaveFormat
        {
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
            public short cbSize;
        }

        /// <summary>
        /// Mirrors WAVEHDR; the pointer fields are IntPtr so the layout matches on both 32-bit and
        /// 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WaveHeader
        {
            public IntPtr lpData;
            public int dwBufferLength;
            public int dwBytesRecorded;
            public IntPtr dwUser;
            /// <summary>
            /// The device sets the Done bit here when it gives the buffer back; IsDone reads it.
            /// </summary>
            public WaveHeaderFlags dwFlags;
            public int dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        /// <summary>
        /// ByValTStr with SizeConst 32 and Unicode marshals the device name as 32 inline UTF-16
        /// characters, as in WAVEINCAPSW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WaveInCaps
        {
            public short wMid;
            public short wPid;
            public int vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public int dwFormats;
            public short wChannels;
            public short wReserved1;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WaveOutCaps
        {
            public short wMid;
            public short wPid;
            public int vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public int dwFormats;
            public short wChannels;
            public short wReserved1;
            public WaveOutSupport dwSupport;
        }

        [DllImport("winmm.dll")]
        public static extern int waveInGetNumDevs();

        /// <summary>
        /// Bound to the W entry point so that the Unicode caps struct matches; the device id is
        /// IntPtr because the native parameter is pointer-sized.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)]
        public static extern int waveInGetDevCaps(IntPtr uDeviceID, out WaveInCaps pwic, int cbwic);

        [DllImport("winmm.dll")]
        public static extern int waveInOpen(out IntPtr hWaveIn, int uDeviceID, ref WaveFormat lpFormat, IntPtr dwCallback, IntPtr dwInstance, int dwFlags);

        [DllImport("winmm.dll")]
        public static extern int waveInPrepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);

        [DllImport("winmm.dll")]
        public static extern int waveInUnprepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);

        [DllImport("winmm.dll")]
        public static extern int waveInAddBuffer(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);

        [DllImport("winmm.dll")]
        public static extern int waveInStart(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        public static extern int waveInReset(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        public static extern int waveInClose(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        public static extern int waveOutGetNumDevs();

        [DllImport("winmm.dll", EntryPoint = "waveOutGetDevCapsW", CharSet = CharSet.Unicode)]
        public static extern int waveOutGetDevCaps(IntPtr uDeviceID, out WaveOutCaps pwoc, int cbwoc);

        [DllImport("winmm.dll")]
        public static extern int waveOutOpen(out IntPtr hWaveOut, int uDeviceID, ref WaveFormat lpFormat, IntPtr dwCallback, IntPtr dwInstance, int dwFlags);

        [DllImport("winmm.dll")]
        public static extern int waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        public static extern int waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        public static extern int waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        public static extern int waveOutReset(IntPtr hWaveOut);

        [DllImport("winmm.dll")]
        public static extern int waveOutClose(IntPtr hWaveOut);

        /// <summary>
        /// Throws for a failed call, so the caller's "device is not functioning" message is shown.
        /// </summary>
        public static void Check(int result, string call)
        {
            // Any result other than zero throws with the call name and code; for example, a result
            // of 4 from waveInOpen gives "waveInOpen failed with MMRESULT 4".
            if (result != MMSYSERR_NOERROR)
                throw new InvalidOperationException(call + " failed with MMRESULT " + result);
        }
    }

    /// <summary>
    /// One device buffer: pinned samples and a WAVEHDR in unmanaged memory, which stays at one
    /// address while the device holds it.
    /// </summary>
    internal sealed class WaveBuffer : IDisposable
    {
        /// <summary>
        /// The marshaled size of WAVEHDR, computed once and passed as uSize to every header call.
        /// </summary>
        private static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveNative.WaveHeader));
        /// <summary>
        /// Keeps Data at a fixed address, so lpData stays valid while the device writes into it or
        /// reads from it.
        /// </summary>
        private readonly GCHandle _pin;
        /// <summary>
        /// Unmanaged, so the device keeps a stable pointer to the header; a managed struct could be
        /// moved or copied.
        /// </summary>
        private readonly IntPtr _header;
        /// <summary>
        /// Chooses between the waveIn and waveOut calls in Queue and Unprepare.
        /// </summary>
        private readonly bool _isInput;

        public byte[] Data { get; private set; }
        /// <summary>
        /// The byte count given to the last Queue call; it can be less than Data.Length.
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// Each instance pins one array and allocates one header; both stay held until Dispose.
        /// </summary>
        public WaveBuffer(int size, bool isInput)
        {
            Data = new byte[size];
            _isInput = isInput;
            _pin = GCHandle.Alloc(Data, GCHandleType.Pinned);
            _header = Marshal.AllocHGlobal(HeaderSize);
        }

        public bool IsDone
        {
            // Reads a fresh copy of the header each time, because the device updates it
            // asynchronously.
            get { return (Marshal.PtrToStructure<WaveNative.WaveHeader>(_header).dwFlags & WaveHeaderFlags.Done) != 0; }
        }

        public int BytesRecorded
        {
            // For input, this is how many bytes the device actually filled, which can be fewer
            // than Length.
            get { return Marshal.PtrToStructure<WaveNative.WaveHeader>(_header).dwBytesRecorded; }
        }

        /// <summary>
        /// Prepares the first length bytes and hands them to the device: to be filled (waveIn) or
        /// played (waveOut).
        /// </summary>
        public void Queue(IntPtr device, int length)
        {
            Length = length;
            // A fresh struct has zero flags and zero dwBytesRecorded, so a reused buffer does not
            // show the previous round's Done bit.
            var header = new WaveNative.WaveHeader { lpData = _pin.AddrOfPinnedObject(), dwBufferLength = length };
            // Passes false because WaveHeader holds no reference fields whose old contents would
            // need freeing.
            Marshal.StructureToPtr(header, _header, false);
            if (_isInput)
            {
                // The header must be prepared before it is added; either failure throws through
                // Check.
                WaveNative.Check(WaveNative.waveInPrepareHeader(device, _header, HeaderSize), "waveInPrepareHeader");
                WaveNative.Check(WaveNative.waveInAddBuffer(device, _header, HeaderSize), "waveInAddBuffer");
            }
            else
            {
                WaveNative.Check(WaveNative.waveOutPrepareHeader(device, _header, HeaderSize), "waveOutPrepareHeader");
                // waveOutWrite queues the prepared buffer for playback.
                WaveNative.Check(WaveNative.waveOutWrite(device, _header, HeaderSize), "waveOutWrite");
            }
        }

        public void Unprepare(IntPtr device)
        {
            // Results are ignored here; call this once the device has returned the buffer, either
            // Done or after a reset.
            if (_isInput)
                WaveNative.waveInUnprepareHeader(device, _header, HeaderSize);
            else
                WaveNative.waveOutUnprepareHeader(device, _header, HeaderSize);
        }

        public void Dispose()
        {
            // After this, Data may move and the header pointer is invalid, so the device must no
            // longer hold the buffer.
            _pin.Free();
            Marshal.FreeHGlobal(_header);
        }
    }
}
