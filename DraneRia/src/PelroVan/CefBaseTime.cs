namespace PelroVan
{
    /// <summary>
    /// ref: https://bitbucket.org/chromiumembedded/cef/src/2d188d3ee3c924190ad8466e0facf2573d0a7df2/include/internal/cef_time.h?at=master&amp;fileviewer=file-view-default
    /// Implementation of this struct is discouraged. Consider using Now
    /// instead.
    /// </summary>
    public readonly struct CefBaseTime
    {
        /// <summary>
        /// Raw value passed to and from the native time functions. Ticks returns it unchanged, so a
        /// value built from Ticks compares equal.
        /// </summary>
        private readonly long _microseconds;

        public CefBaseTime(long ticks)
        {
            _microseconds = ticks;
        }

        public long Ticks
        {
            get { return _microseconds; }
        }

        /// <summary>
        /// Now returns the current time.
        /// </summary>
        public static CefBaseTime Now()
        {
            return libcef.basetime_now();
        }

        /// <summary>
        /// Converts to the exploded UTC time.
        /// </summary>
        public bool UtcExplode(out CefTime exploded)
        {
            // Success is a nonzero native result.
            return libcef.time_from_basetime(this, out exploded) != 0;
        }

        /// <summary>
        /// Reverse of UtcExplode. False when the native conversion returns zero.
        /// </summary>
        public static bool FromUtcExploded(in CefTime exploded, out CefBaseTime time)
        {
            return libcef.time_to_basetime(in exploded, out time) != 0;
        }
    }
}
