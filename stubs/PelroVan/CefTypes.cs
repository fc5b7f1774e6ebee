// Stand-in for the start-up types of the embedded-browser (CEF) binding PelroVan: the process arguments,
// the application handler base, the settings, colour and log level the viewer passes to CefRuntime.
namespace PelroVan
{
    public sealed class CefMainArgs
    {
        private readonly string[] _args;

        public CefMainArgs(string[] args)
        {
            _args = args;
        }
    }

    /// <summary>
    /// Base of the program's handler of browser and render process events.
    /// </summary>
    public abstract class CefApp
    {
    }

    public struct CefColor
    {
        private readonly uint _argb;

        public CefColor(uint argb)
        {
            _argb = argb;
        }
    }

    public enum CefLogSeverity
    {
        Default = 0,
        Error = 4,
    }

    /// <summary>
    /// Why a render process ended.
    /// </summary>
    public enum CefTerminationStatus
    {
    }

    public sealed class CefSettings
    {
        public CefColor BackgroundColor { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }
        public string ResourcesDirPath { get; set; }
        public string LogFile { get; set; }
        public CefLogSeverity LogSeverity { get; set; }
        public string CachePath { get; set; }
        public string RootCachePath { get; set; }
        public bool NoSandbox { get; set; }
        public int UncaughtExceptionStackSize { get; set; }
    }
}
