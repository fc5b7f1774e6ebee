/*
 * Declares opaque value types whose only job is to reserve a fixed number of bytes. Each struct's
 * StructLayout Size sets its length, a single private field covers at most its first 8 bytes, and
 * no member exposes the contents, so managed code can hold, copy or point at these blocks without
 * naming what is inside. NativeCppClass marks each one as standing for a native C++ type, and
 * UnsafeValueType, where present, flags the block as a buffer the runtime may guard against
 * overruns. Some structs declare nested blocks of the same kind, with explicit layout placing the
 * field at offset zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

/// <summary>
/// In NativeBlock35 the long at offset 0 fills 8 bytes and the remaining 27 are padding no field
/// names; the same split applies to the other sizes in this run, from 36 to 47.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 35), UnsafeValueType, NativeCppClass]
struct NativeBlock35
{ // 0x23
    /// <summary>
    /// If the fields ever needed more than Size bytes, the runtime would use the larger field size
    /// and the fixed length would no longer hold.
    /// </summary>
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 36), UnsafeValueType, NativeCppClass]
struct NativeBlock36
{ // 0x24
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 37), UnsafeValueType, NativeCppClass]
struct NativeBlock37
{ // 0x25
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 39), UnsafeValueType, NativeCppClass]
struct NativeBlock39
{ // 0x27
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 40), UnsafeValueType, NativeCppClass]
struct NativeBlock40
{ // 0x28
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 42), UnsafeValueType, NativeCppClass]
struct NativeBlock42
{ // 0x2A
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 43), UnsafeValueType, NativeCppClass]
struct NativeBlock43
{ // 0x2B
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 44), UnsafeValueType, NativeCppClass]
struct NativeBlock44
{ // 0x2C
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 45), UnsafeValueType, NativeCppClass]
struct NativeBlock45
{ // 0x2D
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 47), UnsafeValueType, NativeCppClass]
struct NativeBlock47
{ // 0x2F
    unsafe private long _data;
}

/// <summary>
/// NativeBlock20A and NativeBlock20B have identical layouts yet are distinct types, so one cannot
/// stand in for the other without an explicit pointer cast; the same holds for the 28-byte pair.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20), NativeCppClass]
struct NativeBlock20A
{ // 0x14
    /// <summary>
    /// An int rather than a long, so only the first 4 of the 20 bytes are covered by a field.
    /// </summary>
    unsafe private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 28), NativeCppClass]
struct NativeBlock28A
{ // 0x1C
    unsafe private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 20), NativeCppClass]
struct NativeBlock20B
{ // 0x14
    unsafe private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 28), NativeCppClass]
struct NativeBlock28B
{ // 0x1C
    unsafe private int _data;
}

/// <summary>
/// 12 bytes: a 4-byte int followed by 8 unnamed bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12), NativeCppClass]
struct NativeBlock12
{ // 0xC
    unsafe private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 64), NativeCppClass]
struct EHExceptionRecord
{ // 0x40
    unsafe private long _data;

    /// <summary>
    /// A nested type, not a field, so it adds nothing to the 64-byte outer size; it is a separate
    /// 32-byte block of its own.
    /// </summary>
    [CLSCompliant(false), NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    public struct EHParameters
    { // 0x20
        unsafe private long _data;
    }
}

[StructLayout(LayoutKind.Sequential, Size = 48), NativeCppClass]
struct FPDF_LIBRARY_CONFIG_
{ // 0x30
    unsafe private long _data;
}

/// <summary>
/// Each of these three 4-byte blocks is filled exactly by its int, so unlike the larger blocks they
/// have no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass]
struct HDC__
{ // 0x4
    unsafe private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass]
struct HINSTANCE__
{ // 0x4
    unsafe private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass]
struct HWND__
{ // 0x4
    unsafe private int _data;
}

/// <summary>
/// 8 bytes, exactly one long, so the field spans the whole block.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass]
struct ICLRRuntimeHost
{ // 0x8
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass]
struct ICorRuntimeHost
{ // 0x8
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass]
struct IUnknown
{ // 0x8
    unsafe private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 16), NativeCppClass]
struct _CUSTOM_SYSTEM_EVENT_TRIGGER_CONFIG
{ // 0x10
    unsafe private long _data;
}

/// <summary>
/// From here on the declarations are indented but still sit at the top level of the file, outside
/// any namespace, like those above.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16), UnsafeValueType, NativeCppClass]
    struct _DEVICE_DATA_SET_RANGE
    { // 0x10
        unsafe private long _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 28), UnsafeValueType, NativeCppClass]
    struct _DEVICE_DSM_DEFINITION
    { // 0x1C
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 28), UnsafeValueType, NativeCppClass]
    struct _DEVICE_MANAGE_DATA_SET_ATTRIBUTES
    { // 0x1C
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 36), UnsafeValueType, NativeCppClass]
    struct _DEVICE_MANAGE_DATA_SET_ATTRIBUTES_OUTPUT
    { // 0x24
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16), UnsafeValueType, NativeCppClass]
    struct _EVENT_DATA_DESCRIPTOR
    { // 0x10
        unsafe private long _data;

        /// <summary>
        /// These five nested types are not fields, so the 16-byte outer size is set by its own Size
        /// alone, whatever the nested blocks measure.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 4), NativeCppClass]
        internal struct DescriptorValueA
        { // 0x4
            /// <summary>
            /// Explicit layout requires an offset for every field; 0 puts the int at the start of
            /// the 4-byte block.
            /// </summary>
            [FieldOffset(0)]
            unsafe private int _data;

            [NativeCppClass]
            [StructLayout(LayoutKind.Sequential, Size = 4)]
            internal struct DescriptorShortA
            { // 0x4
                /// <summary>
                /// A 2-byte short in a 4-byte block, leaving 2 bytes of padding after it.
                /// </summary>
                unsafe private short _data;
            }
        }

        [StructLayout(LayoutKind.Explicit, Size = 4), NativeCppClass]
        internal struct DescriptorValueB
        { // 0x4
            [FieldOffset(0)]
            unsafe private int _data;

            [NativeCppClass]
            [StructLayout(LayoutKind.Sequential, Size = 4)]
            internal struct DescriptorShortB
            { // 0x4
                unsafe private short _data;
            }
        }

        [StructLayout(LayoutKind.Explicit, Size = 4), NativeCppClass]
        internal struct DescriptorValueC
        { // 0x4
            [FieldOffset(0)]
            unsafe private int _data;

            [NativeCppClass]
            [StructLayout(LayoutKind.Sequential, Size = 4)]
            internal struct DescriptorShortC
            { // 0x4
                unsafe private short _data;
            }
        }

        [StructLayout(LayoutKind.Explicit, Size = 4), NativeCppClass]
        internal struct DescriptorValueD
        { // 0x4
            [FieldOffset(0)]
            unsafe private int _data;

            [NativeCppClass]
            [StructLayout(LayoutKind.Sequential, Size = 4)]
            internal struct DescriptorShortD
            { // 0x4
                unsafe private short _data;
            }
        }

        [StructLayout(LayoutKind.Explicit, Size = 4), NativeCppClass]
        internal struct DescriptorValueE
        { // 0x4
            [FieldOffset(0)]
            unsafe private int _data;

            [NativeCppClass]
            [StructLayout(LayoutKind.Sequential, Size = 4)]
            internal struct DescriptorShortE
            { // 0x4
                unsafe private short _data;
            }
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 16), UnsafeValueType, NativeCppClass]
    struct _EVENT_DESCRIPTOR
    { // 0x10
        unsafe private long _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16), NativeCppClass]
    struct _EXCEPTION_POINTERS
    { // 0x10
        unsafe private long _data;
    }

    /// <summary>
    /// 280 bytes, of which the long covers 8 and 272 are padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 280), NativeCppClass]
    struct _FPDF_FORMFILLINFO
    { // 0x118
        unsafe private long _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16), UnsafeValueType, NativeCppClass]
    struct _GUID
    { // 0x10
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass]
    struct _Mbstatet
    { // 0x8
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 156), UnsafeValueType, NativeCppClass]
    struct _OSVERSIONINFOEXA
    { // 0x9C
        unsafe private int _data;
    }

    /// <summary>
    /// The A and W variants differ, 156 against 284 bytes, so copies or pointer arithmetic over one
    /// cannot stand in for the other.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 284), UnsafeValueType, NativeCppClass]
    struct _OSVERSIONINFOEXW
    { // 0x11C
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
    struct _SECURITY_ATTRIBUTES
    { // 0x18
        unsafe private long _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 72), NativeCppClass]
    struct _TP_CALLBACK_ENVIRON_V3
    { // 0x48
        unsafe private long _data;

        /// <summary>
        /// Nested two levels deep; like the other nested types, these add nothing to the 72-byte
        /// outer size.
        /// </summary>
        [CLSCompliant(false), NativeCppClass]
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        public struct CallbackEnvironFlags
        { // 0x4
            [FieldOffset(0)]
            unsafe private int _data;

            [CLSCompliant(false), NativeCppClass]
            [StructLayout(LayoutKind.Sequential, Size = 4)]
            public struct CallbackEnvironDetail
            { // 0x4
                unsafe private int _data;
            }
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 16), NativeCppClass]
    struct __crt_locale_data_public
    { // 0x10
        unsafe private long _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16), NativeCppClass]
    struct __crt_locale_pointers
    { // 0x10
        unsafe private long _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16), UnsafeValueType, NativeCppClass]
    struct __s_GUID
    { // 0x10
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16), NativeCppClass]
    struct __std_exception_data
    { // 0x10
        unsafe private long _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16), UnsafeValueType, NativeCppClass]
    struct __std_type_info_data
    { // 0x10
        unsafe private long _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass]
    struct _iobuf
    { // 0x8
        unsafe private long _data;
    }

    /// <summary>
    /// _ldiv_t uses an int over 8 bytes while _lldiv_t uses a long over 16, so in each the field
    /// covers half the block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass]
    struct _ldiv_t
    { // 0x8
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16), UnsafeValueType, NativeCppClass]
    struct _lldiv_t
    { // 0x10
        unsafe private long _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 36), UnsafeValueType, NativeCppClass]
    struct _s__CatchableType
    { // 0x24
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 36), UnsafeValueType, NativeCppClass]
    struct _s__RTTIBaseClassDescriptor
    { // 0x24
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 20), NativeCppClass]
    struct _s__RTTIClassHierarchyDescriptor
    { // 0x14
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 36), NativeCppClass]
    struct _s__RTTICompleteObjectLocator2
    { // 0x24
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 28), NativeCppClass]
    struct _s__ThrowInfo
    { // 0x1C
        unsafe private int _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 48), UnsafeValueType, NativeCppClass]
    struct _stat64i32
    { // 0x30
        unsafe private long _data;
    }

    /// <summary>
    /// Same 8-byte shape as _iobuf, yet a separate type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass]
    struct NativeBlock8 
    { // 0x8
        unsafe private long _data;
    }

    /// <summary>
    /// stat and _stat64i32 share the 48-byte size and long field but remain distinct types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 48), UnsafeValueType, NativeCppClass]
    struct stat
    { // 0x30
        unsafe private long _data;
    }

    /// <summary>
    /// Also 48 bytes, but without the UnsafeValueType mark the two blocks above carry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 48), NativeCppClass]
    struct tagMSG
    { // 0x30
        unsafe private long _data;
    }
