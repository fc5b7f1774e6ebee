using System;
using System.Runtime.InteropServices;
using System.Security;

namespace PelroVan
{
    /// <summary>
    /// Field order and widths must match the native structure; _del holds a function pointer of the
    /// del_delegate shape.
    /// </summary>
    unsafe internal struct cef_base_scoped_t
    {
        // Size of the data structure.
        internal System.UIntPtr _size;
        // Called to release this structure.
        internal System.IntPtr _del;

        // кллбэк для того чтобы сообщить что объект больше не нужен.
        #region cef_scoped_refptr_release
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        [SuppressUnmanagedCodeSecurity]
        public unsafe delegate void del_delegate(cef_base_ref_counted_t* self);
        #endregion
    }
}
