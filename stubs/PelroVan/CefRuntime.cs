// Stand-in for PelroVan.CefRuntime of the embedded-browser (CEF) binding. There is no CEF library here: the
// process is never a browser subprocess, and Initialize leaves IsInitialized false (no browser is there).
using System;

namespace PelroVan
{
    public static class CefRuntime
    {
        /// <summary>
        /// True once CEF has started; it never starts here.
        /// </summary>
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Runs a CEF subprocess. Returns -1, as for the browser process itself: without CEF there is
        /// no subprocess to run.
        /// </summary>
        public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo)
        {
            return -1;
        }

        public static void EnableHighDpiSupport()
        {
        }

        /// <summary>
        /// Would load libcef from path (null: beside the program); there is none, so nothing is loaded.
        /// </summary>
        public static void Load(string path)
        {
        }

        /// <summary>
        /// Would start CEF with these settings; without libcef it does not start and IsInitialized stays false.
        /// </summary>
        public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application, IntPtr windowsSandboxInfo)
        {
            IsInitialized = false;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }
}
