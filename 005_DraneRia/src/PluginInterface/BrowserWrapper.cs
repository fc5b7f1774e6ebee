using System;
using System.Collections.Generic;

namespace PluginInterface
{
    /// <summary>
    /// Plugins subclass this to wrap a browser control; the host window talks only through these
    /// members.
    /// </summary>
    public abstract class BrowserWrapper
    {
        /// <summary>
        /// The host window that receives page-load notifications.
        /// </summary>
        protected IBrowserForm _form;

        protected BrowserWrapper()
        {
        }

        /// <summary>
        /// Derived classes must assign _form before calling this; the base constructor leaves it
        /// null, so an earlier call throws NullReferenceException.
        /// </summary>
        protected void LoadComplete()
        {
            _form.LoadComplete();
        }

        public abstract void OpenPage(string url);

        public abstract void InvokeVoid(string name, Object[] args = null);

        public abstract Object InvokeFunction(string name, Object[] args = null);

        public abstract bool Focus();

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

        public abstract IEnumerable<object> GetArray(object data);

        public abstract bool IsOpened
        {
            get;
        }
    }
}
