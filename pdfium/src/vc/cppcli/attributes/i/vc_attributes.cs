/*
 * Declares nine same-named assembly attributes in separate namespaces, a fixed-size exception_ptr
 * block, an empty class, and, in namespace b, exception types plus a per-AppDomain registry of
 * shutdown callbacks. The attributes and the empty class carry no data. ModuleUninitializer is
 * created by its static constructor and subscribes to DomainUnload and ProcessExit. When either
 * event fires, it runs every handler AddHandler has pushed, newest first, under one shared lock.
 * ModuleLoadExceptionHandlerException carries a nested exception beside InnerException, serializes
 * it under the key NestedException and prints both in ToString.
 */
using System;

namespace vc.cppcli.attributes.i {
    /// <summary>
    /// AllowMultiple lets the assembly carry this attribute more than once; because the constructor
    /// below discards its argument, only the attribute's presence is observable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string v)
        {
        }
    }
}

namespace std {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Size fixes the block at 16 bytes; the private long covers only the first 8, and the rest is
    /// padding that no field names.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct exception_ptr
    {
        unsafe private long _data;

        /// <summary>
        /// Takes the struct's address rather than a copy, so the native call acts on the caller's
        /// own storage.
        /// </summary>
        [SpecialName]
        unsafe public static void Destroy(exception_ptr* _this)
        {
            NativeMethods.__ExceptionPtrDestroy((void*)_this);
        }
    }
}

namespace vc.cppcli.attributes.h {
    using System;

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string v)
        {
        }
    }
}

namespace vc.cppcli.attributes.d {
    using System;

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string v)
        {
        }
    }
}

namespace vc.cppcli.attributes.k {
    using System;

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string v)
        {
        }
    }
}

namespace vc.cppcli.attributes.l {
    using System;

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string v)
        {
        }
    }
}

namespace vc.cppcli.modopts {
    using System;

    /// <summary>
    /// Has no members, so it carries no state.
    /// </summary>
    class IsChar8_t
    {
    }
}

namespace b {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Security;
    using System.Security.Permissions;
    using System.Threading;
    using System.Runtime.Versioning;

    /// <summary>
    /// Inside namespace b this name hides System.Exception, which is why the other types here write
    /// System.Exception out in full as base and parameter type.
    /// </summary>
    [Serializable]
    internal class Exception : System.Exception {

        protected Exception(SerializationInfo info, StreamingContext context) : base(info, context) {}
        public Exception(string message, System.Exception innerException) : base(message, innerException) {}
        public Exception(string message) : base(message) {}
    }

    [Serializable]
    internal class ModuleLoadException : System.Exception {
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context) {}
        public ModuleLoadException(string message, System.Exception innerException) : base(message, innerException) {}
        public ModuleLoadException(string message) : base(message) {}
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException {
        /// <summary>
        /// Reads back the value GetObjectData stored under NestedException; the key and type must
        /// match in both places for a round trip to work.
        /// </summary>
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context) {
            string __recName;
            Type __recType = typeof(System.Exception);
            __recName = "NestedException"; NestedException = (System.Exception) info.GetValue(__recName, __recType);
            GC.KeepAlive(this);
        }
        public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException) : base(message, innerException) {
            NestedException = nestedException;
        }
        /// <summary>
        /// Placeholders: {0} the runtime type, {1} Message, {2} the inner (primary) exception, {3}
        /// the nested exception.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
        private System.Exception _nestedException;
        public System.Exception NestedException {
            get { return _nestedException; }
            set { _nestedException = value; }
        }
        /// <summary>
        /// Null inner or nested exceptions become empty strings, so the output always keeps both
        /// marker blocks; with no nested exception, for example, nothing appears between the nested
        /// start and end markers.
        /// </summary>
        public override string ToString() {
            string innerExceptionAsString;
            if (InnerException != null) {
                innerExceptionAsString = InnerException.ToString();
            }
            else {
                innerExceptionAsString = String.Empty;
            }
            string nestedExceptionAsString;
            if (NestedException != null) {
                nestedExceptionAsString = NestedException.ToString();
            }
            else {
                nestedExceptionAsString = String.Empty;
            }
            String __retString;
            Type __arg0;
            string __arg1;
            string __arg2;
            string __arg3;
            __arg0 = GetType(); __arg1 = Message != null ? Message : string.Empty;
            __arg2 = innerExceptionAsString != null ? innerExceptionAsString : string.Empty;
            __arg3 = nestedExceptionAsString != null ? nestedExceptionAsString : string.Empty;
            __retString = String.Format(formatString, __arg0, __arg1, __arg2, __arg3);
            GC.KeepAlive(this);
            return __retString;
        }
        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
            System.Exception __valueToSerialize; Type __typeToSerialize;
            __typeToSerialize = typeof(System.Exception); __valueToSerialize = NestedException;
            info.AddValue("NestedException", (object) __valueToSerialize, __typeToSerialize);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Derives from the non-generic Stack, so enumeration runs from the most recently pushed
    /// handler back to the first: if A is pushed before B, B runs first.
    /// </summary>
    internal class ModuleUninitializer : System.Collections.Stack {
        static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler) {
            bool __isLocked = false;
            // Marks the try as a constrained execution region so the finally that releases the
            // lock is prepared before the try runs.
            RuntimeHelpers.PrepareConstrainedRegions();
            try {
                RuntimeHelpers.PrepareConstrainedRegions();
                // The ref flag becomes true only once the lock is actually taken, so the finally
                // never exits a monitor it does not hold.
                Monitor.Enter(@lock, ref __isLocked);
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            } finally {
                if (__isLocked) {
                    Monitor.Exit(@lock);
                }
            }
        }
        [SecurityCritical]
        static ModuleUninitializer() {
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }
        [SecuritySafeCritical]
        ModuleUninitializer() {
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            // The same handler is attached to both events, so if both fire the registered
            // callbacks run once per event; nothing removes them from the stack.
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }
        [PrePrepareMethod]
        [SecurityCritical]
        void SingletonDomainUnload(object source, EventArgs arguments) {
            bool __isLocked = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref __isLocked);
                // The lock is held for the whole loop, so an AddHandler on another thread waits
                // until every callback has run; an exception from a callback ends the loop, and
                // the finally still releases the lock.
                foreach (EventHandler handler in this) {
                    handler(source, arguments);
                }
            } finally {
                if (__isLocked) {
                    Monitor.Exit(@lock);
                }
            }
        }
    }

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : System.Exception {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }

        /// <summary>
        /// No message is passed, so Message falls back to the default text of System.Exception.
        /// </summary>
        public OpenMPWithMultipleAppdomainsException() {
        }
    }
}

namespace vc.cppcli.attributes.e {
    using System;

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string v)
        {
        }
    }
}

namespace vc.cppcli.attributes.g {
    using System;

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string v)
        {
        }
    }
}

namespace vc.cppcli.attributes.j {
    using System;

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string v)
        {
        }
    }
}

namespace vc.cppcli.attributes.f {
    using System;

    /// <summary>
    /// Same shape as the other CppInlineNamespaceAttribute declarations; only its namespace sets it
    /// apart as a distinct type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string v)
        {
        }
    }
}
