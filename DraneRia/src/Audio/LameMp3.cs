/*
 * Declares native entry points into the LAME MP3 encoder (libmp3lame.dll) and the two enums whose
 * integer values are passed straight to it. The calls follow LAME's lifecycle: lame_init yields an
 * opaque handle, the lame_set_* calls configure it, lame_init_params fixes the settings,
 * lame_encode_buffer runs once per block of PCM, lame_encode_flush drains what is left, and
 * lame_close frees the handle. Every import uses Cdecl to match the DLL's exports.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace DraneRia.Audio
{
    public static class LameMp3
    {
        #region Internal Methods

        #region setup

        /// <summary>
        /// Shared by every import; the DLL is loaded on first call, which throws
        /// DllNotFoundException if it cannot be found.
        /// </summary>
        private const string libname = "libmp3lame.dll";

        /// <summary>
        /// Returns the handle that every other call takes, or IntPtr.Zero if LAME could not
        /// allocate it.
        /// </summary>
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr lame_init();

        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr lame_get_version(IntPtr lame_global_flags);

        /// <summary>
        /// Input PCM sample rate in Hz, for example 44100.
        /// </summary>
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_set_in_samplerate(IntPtr lame_global_flags, int rateInHz);

        /// <summary>
        /// Bitrate in kbps for constant bitrate output, for example 128.
        /// </summary>
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_set_brate(IntPtr lame_global_flags, int brate);

        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_set_num_channels(IntPtr lame_global_flags, int channels);

        /// <summary>
        /// Passing 0 stops LAME from writing the VBR info frame at the start of the stream.
        /// </summary>
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_set_bWriteVbrTag(IntPtr lame_global_flags, int tag);

        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_set_mode(IntPtr lame_global_flags, MPEG_mode mode);

        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_set_VBR(IntPtr lame_global_flags, VBR_mode mode);

        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_set_strict_ISO(IntPtr lame_global_flags, int strict);

        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_set_original(IntPtr lame_global_flags, int flag);

        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_set_error_protection(IntPtr lame_global_flags, int flag);

        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_set_extension(IntPtr lame_global_flags, int flag);

        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_set_VBR_min_bitrate_kbps(IntPtr lame_global_flags, int rate);

        /// <summary>
        /// Validates and applies the settings: every setter must come before it and every encode
        /// call after it. A negative result means the settings were rejected.
        /// </summary>
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_init_params(IntPtr lame_global_flags);

        #endregion

        #region encoder

        /// <summary>
        /// Writes the frames still buffered inside LAME into mp3buf and returns the number of bytes
        /// written; call it once after the last lame_encode_buffer.
        /// </summary>
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_encode_flush(IntPtr lame_global_flags, byte[] mp3buf, int mp3buf_size);

        /// <summary>
        /// buffer_l and buffer_r hold 16-bit samples as raw bytes, and nsamples counts samples per
        /// channel, so 1152 samples need 2304 bytes in each buffer. Returns the number of bytes
        /// written to mp3buf, or a negative value if encoding failed.
        /// </summary>
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lame_encode_buffer(
            IntPtr lame_global_flags,
            byte[] buffer_l,
            byte[] buffer_r,
            int nsamples,
            byte[] mp3buf,
            int mp3buf_size);

        /// <summary>
        /// Frees the handle, which must not be passed to any call afterwards.
        /// </summary>
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lame_close(IntPtr lame_global_flags);

        #endregion

        #endregion
    }
    /// <summary>
    /// Default: JOINT_STEREO
    /// </summary>
    public enum MPEG_mode
    {
        STEREO = 0,
        JOINT_STEREO = 1,
        DUAL_CHANNEL = 2, //LAME doesn't supports this
        MONO = 3,
        NOT_SET = 4,
        MAX_INDICATOR = 5 //Don't use this!

    } //MPEG modes

    /// <summary>
    /// Default: VBR_OFF
    /// Constant Bit Rate
    /// </summary>
    public enum VBR_mode
    {
        VBR_OFF = 0,
        VBR_MT = 1,
        VBR_RH = 2,
        VBR_ABR = 3,
        VBR_MTRH = 4,
        VBR_MAX_INDICATOR = 5,// Don't use this! 

        /// <summary>
        /// Alias that shares value 4 with VBR_MTRH, so Enum.ToString may report either name.
        /// </summary>
        VBR_DEFAULT = VBR_MTRH
    }
}
