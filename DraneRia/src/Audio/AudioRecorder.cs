/*
 * Records, plays back and exports a single dictation on the Windows wave devices. The PCM samples
 * live only in an open FileStream, and two positions track it: _position is where recording writes
 * and playback reports, and _readPosition is how far playback has read ahead into its queued
 * buffers. Record and Play each open a device and start a background thread, RecordLoop or
 * PlayLoop, which takes finished buffers off _queue in order and hands them back until Stop sets
 * _stopping. Once the queue drains, the loop closes the device and the state returns to Stopped.
 * Device, queue and file work is shared with the caller thread under _lock, and events are posted
 * to the captured SynchronizationContext when there is one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DraneRia.Audio
{
    /// <summary>
    /// Dictation recorder over waveIn/waveOut. The dictation is 16 kHz 16-bit mono PCM kept in a file
    /// "{client}_E_{encounter}_{time}_audio.tvd" under StorePath, so an unfinished dictation can be
    /// restored (Load) after the program ended without saving it. Recording writes from the current
    /// position on (over what follows it); playing runs from the current position to the end.
    /// </summary>
    public class AudioRecorder : IDisposable
    {
        private const int SampleRate = 16000;
        /// <summary>
        /// 16000 samples of 2 bytes a second is 32 bytes a millisecond; every millisecond
        /// conversion in the class divides or multiplies by this.
        /// </summary>
        private const int BytesPerMillisecond = SampleRate * 2 / 1000;
        /// <summary>
        /// 32 * 100 = 3200 bytes, so each device buffer holds 100 ms, and the three buffers keep
        /// 300 ms queued.
        /// </summary>
        private const int BufferBytes = BytesPerMillisecond * 100;
        private const int BufferCount = 3;
        private const int Mp3BitRate = 32;

        private readonly object _lock = new object();
        /// <summary>
        /// When no context was current at construction, state and level events are raised directly
        /// on whichever thread produced them, including the device threads.
        /// </summary>
        private readonly SynchronizationContext _context;
        private FileStream _file;
        private string _filePath;
        private long _position;
        /// <summary>
        /// Only used while playing: it runs ahead of _position by the bytes already queued to the
        /// device.
        /// </summary>
        private long _readPosition;

        private IntPtr _device;
        private Thread _thread;
        private AutoResetEvent _signal;
        /// <summary>
        /// Set by Stop under _lock and read by the loop threads, which stop handing buffers back so
        /// the queue can drain.
        /// </summary>
        private volatile bool _stopping;
        private Queue<WaveBuffer> _queue;
        private List<WaveBuffer> _buffers;

        public event EventHandler<AudioRecorderStateEvent> StateChanging;
        public event EventHandler<SampleEventArgs> LevelChanging;

        public AudioRecorder(string storePath)
        {
            StorePath = storePath;
            // Events of the device threads are passed to the thread that created the recorder.
            _context = SynchronizationContext.Current;
        }

        public string StorePath { get; private set; }

        public WaveInOutState State { get; private set; }

        public long TotalMilliseconds
        {
            get
            {
                lock (_lock)
                {
                    // Whole milliseconds, truncated: a 64000-byte file gives 2000, and 64010 bytes
                    // also gives 2000.
                    return _file == null ? 0 : _file.Length / BytesPerMillisecond;
                }
            }
        }

        /// <summary>
        /// The position, kept within 0..TotalMilliseconds. Moving it while playing goes on playing
        /// from the new place; while recording it stays where the recording is.
        /// </summary>
        public long CurrentMilliseconds
        {
            get { return _position / BytesPerMillisecond; }
            set
            {
                // The value is clamped before scaling, so asking for 5000 ms of a 2000 ms
                // dictation gives byte 64000. Because it is a whole number of milliseconds times
                // 32, the byte position stays on a sample boundary.
                long position = Math.Max(0, Math.Min(value, TotalMilliseconds)) * BytesPerMillisecond;
                if (State == WaveInOutState.Playing)
                {
                    // Playback is restarted rather than moved, because the buffers already queued
                    // were read from the old place.
                    Stop();
                    _position = position;
                    Play();
                }
                else if (State == WaveInOutState.Stopped)
                {
                    _position = position;
                }
            }
        }

        /// <summary>
        /// Drops the dictation: stops, deletes its file and goes back to the start.
        /// </summary>
        public void Init()
        {
            Stop();
            CloseFile();
            if (_filePath != null && File.Exists(_filePath))
                File.Delete(_filePath);
            _filePath = null;
            _position = 0;
        }

        /// <summary>
        /// Takes up the dictation kept in filePath (from an earlier run); the position goes to its end
        /// so recording goes on after it. False when the file cannot be opened or holds nothing.
        /// </summary>
        public bool Load(string filePath)
        {
            Stop();
            CloseFile();
            try
            {
                _file = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            _filePath = filePath;
            // An odd trailing byte is left out so writing resumes on a sample boundary, e.g. a
            // length of 64001 gives position 64000. An empty file still stays open as the
            // dictation, and Record then writes into it.
            _position = _file.Length - _file.Length % 2;
            return _file.Length > 0;
        }

        public void Record(int clientId, int encounterId)
        {
            if (State != WaveInOutState.Stopped)
                return;
            // A new file is made only when none is open, so after a Stop or Load, recording goes
            // on into the same file at the current position.
            if (_file == null)
            {
                Directory.CreateDirectory(StorePath);
                _filePath = Path.Combine(StorePath, clientId + "_E_" + encounterId + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_audio.tvd");
                _file = new FileStream(_filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                _position = 0;
            }

            var format = GetFormat();
            _signal = new AutoResetEvent(false);
            IntPtr device;
            // With CALLBACK_EVENT the device signals _signal whenever a buffer is done, which is
            // what wakes the loop thread.
            WaveNative.Check(WaveNative.waveInOpen(out device, WaveNative.WAVE_MAPPER, ref format, _signal.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, WaveNative.CALLBACK_EVENT), "waveInOpen");
            _device = device;
            _stopping = false;
            CreateBuffers(true);
            try
            {
                foreach (var buffer in _buffers)
                {
                    buffer.Queue(_device, BufferBytes);
                    _queue.Enqueue(buffer);
                }
                // If queuing or starting fails, the device is reset and closed before the
                // exception is rethrown, which leaves the state at Stopped.
                WaveNative.Check(WaveNative.waveInStart(_device), "waveInStart");
            }
            catch
            {
                WaveNative.waveInReset(_device);
                CloseDevice(true);
                throw;
            }
            // The state is set before the thread starts, so a Stop that comes right after sees
            // Recording and resets the input device.
            State = WaveInOutState.Recording;
            _thread = new Thread(RecordLoop) { IsBackground = true, Name = "AudioRecorder" };
            _thread.Start();
            RaiseState(false);
        }

        public void Play()
        {
            // Nothing happens at or past the end, e.g. straight after Load, which puts the
            // position at the end.
            if (State != WaveInOutState.Stopped || _file == null || _position >= _file.Length)
                return;

            var format = GetFormat();
            _signal = new AutoResetEvent(false);
            IntPtr device;
            WaveNative.Check(WaveNative.waveOutOpen(out device, WaveNative.WAVE_MAPPER, ref format, _signal.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, WaveNative.CALLBACK_EVENT), "waveOutOpen");
            _device = device;
            _stopping = false;
            _readPosition = _position;
            CreateBuffers(false);
            try
            {
                foreach (var buffer in _buffers)
                {
                    // Only buffers that got data are queued; when none do, the queue is empty and
                    // PlayLoop closes the device at once.
                    if (FillAndWrite(buffer))
                        _queue.Enqueue(buffer);
                }
            }
            catch
            {
                WaveNative.waveOutReset(_device);
                CloseDevice(false);
                throw;
            }
            State = WaveInOutState.Playing;
            _thread = new Thread(PlayLoop) { IsBackground = true, Name = "AudioPlayer" };
            _thread.Start();
            RaiseState(false);
        }

        /// <summary>
        /// Ends recording or playing; the device hands back its buffers (recorded samples are kept)
        /// and is closed.
        /// </summary>
        public void Stop()
        {
            var thread = _thread;
            // A null thread means the loop has already ended and closed the device.
            if (State == WaveInOutState.Stopped || thread == null)
                return;
            lock (_lock)
            {
                _stopping = true;
                // The reset makes the device return every pending buffer as done, so the loop can
                // finish without waiting for them to fill or play out.
                if (_device != IntPtr.Zero)
                {
                    if (State == WaveInOutState.Recording)
                        WaveNative.waveInReset(_device);
                    else
                        WaveNative.waveOutReset(_device);
                }
            }
            // Join waits until the loop has closed the device, so the state is already Stopped
            // when the event below is raised on the caller's thread.
            thread.Join();
            RaiseState(false);
        }

        /// <summary>
        /// Writes the dictation as an mp3 file (LAME, mono, constant bit rate) with an ID3v1 tag of
        /// title, artist, album, year and comment, encrypted with the login key as the annotation files
        /// are (the provider reads the finish audio through CryptStream). Returns the file's path; null without a path.
        /// </summary>
        public string ConvertToMp3(string path, string title, string artist, string album, int year, string comment)
        {
            if (path == null)
                return null;
            // Stopping first keeps the loops from moving the file position while it is read from
            // the start.
            Stop();

            IntPtr lame = LameMp3.lame_init();
            if (lame == IntPtr.Zero)
                throw new InvalidOperationException("lame_init failed");
            try
            {
                LameMp3.lame_set_in_samplerate(lame, SampleRate);
                LameMp3.lame_set_num_channels(lame, 1);
                LameMp3.lame_set_mode(lame, MPEG_mode.MONO);
                LameMp3.lame_set_VBR(lame, VBR_mode.VBR_OFF);
                LameMp3.lame_set_brate(lame, Mp3BitRate);
                LameMp3.lame_set_bWriteVbrTag(lame, 0);
                if (LameMp3.lame_init_params(lame) < 0)
                    throw new InvalidOperationException("lame_init_params failed");

                // 1152 samples is one MPEG Layer III frame, so each chunk is eight frames, or
                // 18432 bytes of PCM.
                const int samples = 1152 * 8;
                var pcm = new byte[samples * 2];
                // The output buffer uses LAME's worst-case size for a chunk: 1.25 times the
                // samples plus 7200 bytes.
                var mp3 = new byte[samples * 5 / 4 + 7200];
                using (var output = new CryptStream(new FileStream(path, FileMode.Create, FileAccess.Write), CryptoStreamMode.Write))
                {
                    if (_file != null)
                    {
                        _file.Position = 0;
                        int read;
                        while ((read = ReadFull(_file, pcm)) > 0)
                        {
                            // The same array is passed as left and right, but with one channel set
                            // only the first is encoded; read / 2 drops an odd final byte.
                            int size = LameMp3.lame_encode_buffer(lame, pcm, pcm, read / 2, mp3, mp3.Length);
                            if (size < 0)
                                throw new InvalidOperationException("lame_encode_buffer failed: " + size);
                            output.Write(mp3, 0, size);
                        }
                    }
                    int last = LameMp3.lame_encode_flush(lame, mp3, mp3.Length);
                    if (last > 0)
                        output.Write(mp3, 0, last);
                    // The 128-byte tag is written after the flushed frames, inside the encrypting
                    // stream like the rest of the file.
                    var tag = GetId3v1Tag(title, artist, album, year, comment);
                    output.Write(tag, 0, tag.Length);
                }
            }
            finally
            {
                LameMp3.lame_close(lame);
            }
            return path;
        }

        /// <summary>
        /// The names of the first recording device and the first playing device, in that order.
        /// </summary>
        public string[] GetDeviceInfo()
        {
            string record = "No recording device";
            string play = "No playing device";
            WaveNative.WaveInCaps inCaps;
            // Device id zero (IntPtr.Zero) is the first device; its name comes from szPname of the
            // queried capabilities.
            if (WaveNative.waveInGetNumDevs() > 0 && WaveNative.waveInGetDevCaps(IntPtr.Zero, out inCaps, System.Runtime.InteropServices.Marshal.SizeOf(typeof(WaveNative.WaveInCaps))) == WaveNative.MMSYSERR_NOERROR)
                record = "Record: " + inCaps.szPname;
            WaveNative.WaveOutCaps outCaps;
            if (WaveNative.waveOutGetNumDevs() > 0 && WaveNative.waveOutGetDevCaps(IntPtr.Zero, out outCaps, System.Runtime.InteropServices.Marshal.SizeOf(typeof(WaveNative.WaveOutCaps))) == WaveNative.MMSYSERR_NOERROR)
                play = "Play: " + outCaps.szPname + ((outCaps.dwSupport & WaveOutSupport.Volume) != 0 ? " (volume)" : "");
            return new[] { record, play };
        }

        public void Dispose()
        {
            Stop();
            CloseFile();
        }

        private static WaveNative.WaveFormat GetFormat()
        {
            return new WaveNative.WaveFormat
            {
                wFormatTag = WaveNative.WAVE_FORMAT_PCM,
                nChannels = 1,
                nSamplesPerSec = SampleRate,
                nAvgBytesPerSec = SampleRate * 2,
                nBlockAlign = 2,
                wBitsPerSample = 16
            };
        }

        private void CreateBuffers(bool isInput)
        {
            // Fresh buffers and a fresh queue are made on every start, because CloseDevice
            // disposes the previous ones.
            _buffers = new List<WaveBuffer>();
            _queue = new Queue<WaveBuffer>();
            for (int i = 0; i < BufferCount; i++)
                _buffers.Add(new WaveBuffer(BufferBytes, isInput));
        }

        /// <summary>
        /// Buffers come back in the order they were given. Recorded samples are written at the
        /// position; the buffer goes back to the device until Stop.
        /// </summary>
        private void RecordLoop()
        {
            while (_queue.Count > 0)
            {
                // The 200 ms timeout makes the loop check the queue again even if a signal is
                // missed.
                _signal.WaitOne(200);
                lock (_lock)
                {
                    // Only the head is checked, since buffers finish in the order they were
                    // queued, and every finished one is drained in one pass.
                    while (_queue.Count > 0 && _queue.Peek().IsDone)
                    {
                        var buffer = _queue.Dequeue();
                        int count = buffer.BytesRecorded;
                        buffer.Unprepare(_device);
                        if (count > 0)
                        {
                            // Samples are written at the position, over whatever followed it, and
                            // are flushed per buffer so a file left after the program ends can be
                            // taken up again by Load.
                            _file.Position = _position;
                            _file.Write(buffer.Data, 0, count);
                            _file.Flush();
                            _position += count;
                            // A level is raised for every filled buffer, about ten a second.
                            RaiseLevel(GetPeak(buffer.Data, count));
                        }
                        // After Stop, no buffers go back to the device, so the queue empties and
                        // the outer loop ends.
                        if (!_stopping)
                        {
                            buffer.Queue(_device, BufferBytes);
                            _queue.Enqueue(buffer);
                        }
                    }
                }
            }
            CloseDevice(true);
        }

        /// <summary>
        /// A played buffer moves the position on and is refilled from the file; when the file is
        /// played to its end the device closes and the state goes back to Stopped.
        /// </summary>
        private void PlayLoop()
        {
            while (_queue.Count > 0)
            {
                _signal.WaitOne(200);
                lock (_lock)
                {
                    while (_queue.Count > 0 && _queue.Peek().IsDone)
                    {
                        var buffer = _queue.Dequeue();
                        buffer.Unprepare(_device);
                        if (!_stopping)
                        {
                            // The position moves on by the buffer's Length once the device has
                            // played it, so CurrentMilliseconds follows what has been heard.
                            _position += buffer.Length;
                            if (FillAndWrite(buffer))
                                _queue.Enqueue(buffer);
                        }
                    }
                }
            }
            // The end was reached on its own only when Stop did not set _stopping; in that case
            // this thread raises the event, posted to the context, and Stop does not.
            bool finished = !_stopping;
            CloseDevice(false);
            if (finished)
                RaiseState(true);
        }

        private bool FillAndWrite(WaveBuffer buffer)
        {
            _file.Position = _readPosition;
            int count = ReadFull(_file, buffer.Data);
            // An odd byte is dropped from each read so only whole samples are queued, e.g. 3199
            // bytes become 3198; zero means the end of the file.
            count -= count % 2;
            if (count == 0)
                return false;
            _readPosition += count;
            buffer.Queue(_device, count);
            return true;
        }

        private void CloseDevice(bool isInput)
        {
            // CloseDevice runs on the loop thread, so the lock keeps it from overlapping with Stop
            // resetting the same handle.
            lock (_lock)
            {
                if (_device != IntPtr.Zero)
                {
                    if (isInput)
                        WaveNative.waveInClose(_device);
                    else
                        WaveNative.waveOutClose(_device);
                    _device = IntPtr.Zero;
                }
                if (_buffers != null)
                {
                    _buffers.ForEach(b => b.Dispose());
                    _buffers = null;
                }
                _signal.Dispose();
                _thread = null;
                // Stopped is set only here, so Record and Play cannot start again until the device
                // and buffers are released.
                State = WaveInOutState.Stopped;
            }
        }

        private void CloseFile()
        {
            if (_file != null)
            {
                _file.Dispose();
                _file = null;
            }
        }

        private static int ReadFull(Stream stream, byte[] buffer)
        {
            int total = 0;
            int read;
            // Stream.Read may return fewer bytes than asked for, so it is repeated; a short total
            // means the end of the stream.
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
                total += read;
            return total;
        }

        private static int GetPeak(byte[] data, int count)
        {
            int peak = 0;
            for (int i = 0; i + 1 < count; i += 2)
            {
                // The absolute value is taken as an int, so -32768 becomes 32768 without
                // overflowing.
                int sample = Math.Abs((int)BitConverter.ToInt16(data, i));
                if (sample > peak)
                    peak = sample;
            }
            // The peak is scaled to 0..100, e.g. a peak of 16384 gives 50, and 32768 gives 100.
            return peak * 100 / 32768;
        }

        /// <summary>
        /// ID3v1: "TAG", title, artist and album of 30 bytes, year of 4, comment of 30, genre
        /// (255: none).
        /// </summary>
        private static byte[] GetId3v1Tag(string title, string artist, string album, int year, string comment)
        {
            var tag = new byte[128];
            Encoding.ASCII.GetBytes("TAG").CopyTo(tag, 0);
            PutText(tag, 3, 30, title);
            PutText(tag, 33, 30, artist);
            PutText(tag, 63, 30, album);
            // The year is padded to four digits, e.g. 987 becomes "0987".
            PutText(tag, 93, 4, year.ToString("0000"));
            PutText(tag, 97, 30, comment);
            tag[127] = 255;
            return tag;
        }

        private static void PutText(byte[] tag, int offset, int length, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            // Text is encoded as ISO-8859-1 and cut to the field's length; the unused bytes stay
            // zero, as they do for null or empty text.
            var bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
            Array.Copy(bytes, 0, tag, offset, Math.Min(length, bytes.Length));
        }

        private void RaiseState(bool fromDevice)
        {
            var args = new AudioRecorderStateEvent(State);
            // Only the end of playback comes from a device thread; every other call is made on the
            // caller's thread and raises the event directly.
            if (fromDevice && _context != null)
                _context.Post(o => OnStateChanging(args), null);
            else
                OnStateChanging(args);
        }

        private void OnStateChanging(AudioRecorderStateEvent args)
        {
            var handler = StateChanging;
            if (handler != null)
                handler(this, args);
        }

        private void RaiseLevel(int level)
        {
            var handler = LevelChanging;
            if (handler == null)
                return;
            var args = new SampleEventArgs(level);
            // Levels are raised only from the recording thread, so they are always posted to the
            // context when there is one.
            if (_context != null)
                _context.Post(o => handler(this, args), null);
            else
                handler(this, args);
        }
    }
}
