/*
 * Provides an abstract base for an embedded browser control that is hosted inside a WPF window.
 * Subclasses supply navigation, script calls, focus handling and the actual zoom setter. The base
 * class holds the current zoom percent and passes each changed value to SetZoom. Load completion
 * is forwarded to the form held in _form, so a subclass must assign it before calling
 * LoadComplete.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Interop;

namespace PluginInterface
{
    public abstract class BrowserWrapper
    {
        /// <summary>
        /// Never assigned here, so subclasses must set it; if it is still null, LoadComplete
        /// throws.
        /// </summary>
        protected IBrowserForm _form;

        private const int ZoomStep = 25;
        private const int ZoomMin = 25;
        private const int ZoomMax = 500;
        /// <summary>
        /// Starts at 100 and only moves by ZoomStep, so it stays a multiple of 25 within
        /// ZoomMin..ZoomMax.
        /// </summary>
        private int _zoom = 100;

        protected BrowserWrapper()
        {
        }

        protected void LoadComplete()
        {
            _form.LoadComplete();
        }

        /// <summary>
        /// Puts the browser control into the host window's layout slot.
        /// </summary>
        protected void CreateHost(Decorator parent, System.Windows.Forms.Control control)
        {
            // Assigning Child replaces whatever the decorator held before.
            parent.Child = new WindowsFormsHost { Child = control };
        }

        /// <summary>
        /// Creates the window's handle, so the hosted browser is built before the window is shown.
        /// </summary>
        public void EnsureCreate(Window window)
        {
            new WindowInteropHelper(window).EnsureHandle();
        }

        public virtual bool IsIE
        {
            get { return false; }
        }

        /// <summary>
        /// Page zoom in percent; ZoomIn and ZoomOut step it by 25 within 25..500.
        /// </summary>
        public int ZoomPercent
        {
            get { return _zoom; }
        }

        public void ZoomIn()
        {
            // The bound is checked before stepping: 475 becomes 500, while at 500 nothing changes
            // and SetZoom is not called.
            if (_zoom < ZoomMax)
            {
                _zoom += ZoomStep;
                SetZoom(_zoom);
            }
        }

        public void ZoomOut()
        {
            // At 50 the value drops to 25 and SetZoom gets 25; at 25 the call does nothing.
            if (_zoom > ZoomMin)
            {
                _zoom -= ZoomStep;
                SetZoom(_zoom);
            }
        }

        protected abstract void SetZoom(int zoom);

        public abstract void Invoke(Action action);

        public abstract void Stop();

        public abstract void OpenPage(string url);

        public abstract void InvokeVoid(string name, Object[] args = null);

        public abstract T InvokeFunction<T>(string name, Object[] args = null);

        public bool Focus()
        {
            // Same as Focus(false).
            return Focus(false);
        }

        public abstract bool Focus(bool focusEditor);

        public abstract bool FocusDocument();

        public abstract void Paste();

        public abstract IntPtr Handle
        {
            get;
        }

        public abstract bool Focused
        {
            get;
        }

        public abstract bool IsInitialized
        {
            get;
        }

        public abstract object GetActiveElement();

        public abstract bool IsOpened
        {
            get;
        }
    }
}
