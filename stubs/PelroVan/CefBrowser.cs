// Stand-in for the browser, its host and frame of the embedded-browser (CEF) binding PelroVan. Only CEF
// creates them, and there is no CEF here, so no instance ever exists; the members are those the viewer calls.
using System;

namespace PelroVan
{
    public sealed class CefBrowser
    {
        private readonly CefBrowserHost _host = new CefBrowserHost();
        private readonly CefFrame _mainFrame = new CefFrame();

        private CefBrowser()
        {
        }

        public CefBrowserHost GetHost()
        {
            return _host;
        }

        public CefFrame GetMainFrame()
        {
            return _mainFrame;
        }

        public void StopLoad()
        {
        }
    }

    public sealed class CefBrowserHost : IDisposable
    {
        internal CefBrowserHost()
        {
        }

        public void NotifyMoveOrResizeStarted()
        {
        }

        public void SetFocus(bool focus)
        {
        }

        public void SetZoomLevel(double level)
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class CefFrame : IDisposable
    {
        internal CefFrame()
        {
        }

        public void LoadUrl(string url)
        {
        }

        public void ExecuteJavaScript(string code, string url, int line)
        {
        }

        public void Dispose()
        {
        }
    }
}
