/*
 * Loads the Objective-C runtime once in the static constructor, caching the message-send entry
 * points and frequently used selectors. It then offers helpers that look up classes, create
 * NSObject subclasses at run time, adjust retain counts, convert strings and scope autorelease
 * pools. Strings are copied in both directions, so neither side keeps a buffer the other owns.
 */
using System;
using System.Runtime.InteropServices;

namespace ObsaNo.Media.Backends.Apple;

/// <summary>
/// A thin <c>objc_msgSend</c> bridge for calling AVFoundation. AVFoundation is an
/// Objective-C API, but its objects are 64 bit handles and its methods take pointers,
/// scalars and small structs.
/// </summary>
internal static partial class ObjC
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// s_msgSendStructReturn equals s_msgSend except on x86-64, so callers can use it for struct
    /// returns without checking the architecture.
    /// </summary>
    private static readonly nint s_msgSend;
    private static readonly nint s_msgSendStructReturn;

    /// <summary>
    /// These selectors are registered once and reused, since sel_registerName returns the same
    /// value for the same name.
    /// </summary>
    private static readonly nint s_selRetain;
    private static readonly nint s_selRelease;
    private static readonly nint s_selStringWithUtf8;
    private static readonly nint s_selUtf8String;

    static ObjC()
    {
        s_selRetain = Sel("retain");
        s_selRelease = Sel("release");
        s_selStringWithUtf8 = Sel("stringWithUTF8String:");
        s_selUtf8String = Sel("UTF8String");

        // objc_msgSend_stret exists only on x86-64. On arm64, structs are returned in the
        // same registers objc_msgSend uses, so the plain entry point serves both shapes.
        nint objc = NativeLibrary.Load(LibObjC);
        s_msgSend = NativeLibrary.GetExport(objc, "objc_msgSend");
        s_msgSendStructReturn = RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? NativeLibrary.GetExport(objc, "objc_msgSend_stret")
            : s_msgSend;
    }

    [DllImport(LibObjC)]
    private static extern nint objc_getClass(string name);

    [DllImport(LibObjC)]
    private static extern nint sel_registerName(string name);

    /// <summary>Pushes an <c>NSAutoreleasePool</c>; pair with <see cref="objc_autoreleasePoolPop"/>.</summary>
    [DllImport(LibObjC)]
    public static extern nint objc_autoreleasePoolPush();

    /// <summary>
    /// Allocates and registers an Objective-C class subclassing <c>NSObject</c>, with one
    /// method per <paramref name="methods"/> entry (selector, implementation, then a type
    /// encoding such as <c>"v@:@"</c> for <c>void (*)(id, SEL, id)</c>). Returns the
    /// existing class when one of that name is already registered.
    /// </summary>
    public static nint DefineClass(string name, params (string Selector, nint Implementation, string Encoding)[] methods)
    {
        // When the class already exists it is returned unchanged and methods is ignored, so a
        // second call with the same name is harmless but cannot add methods.
        nint existing = objc_getClass(name);
        if (existing != nint.Zero)
        {
            return existing;
        }

        nint cls = objc_allocateClassPair(Class("NSObject"), name, 0);
        foreach ((string selector, nint implementation, string encoding) in methods)
        {
            class_addMethod(cls, Sel(selector), implementation, encoding);
        }

        // All methods are added before the class pair is registered, the order the runtime
        // requires.
        objc_registerClassPair(cls);
        return cls;
    }

    [DllImport(LibObjC)]
    private static extern nint objc_allocateClassPair(nint superclass, string name, nuint extraBytes);

    [DllImport(LibObjC)]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(LibObjC)]
    private static extern byte class_addMethod(nint cls, nint name, nint imp, string types);

    [DllImport(LibObjC)]
    public static extern void objc_autoreleasePoolPop(nint pool);

    /// <summary>
    /// Unlike DefineClass, a missing class is an error here, so later sends never target a zero
    /// class handle.
    /// </summary>
    public static nint Class(string name)
    {
        nint cls = objc_getClass(name);
        if (cls == nint.Zero)
        {
            throw new InvalidOperationException($"Objective-C class '{name}' is not available.");
        }

        return cls;
    }

    public static nint Sel(string name) => sel_registerName(name);

    /// <summary>
    /// A zero handle passes through untouched, so optional objects need no checks; Release skips
    /// zero the same way.
    /// </summary>
    public static nint Retain(nint obj) => obj == nint.Zero ? obj : Send(obj, s_selRetain);

    public static void Release(nint obj)
    {
        if (obj != nint.Zero)
        {
            SendVoid(obj, s_selRelease);
        }
    }

    /// <summary>Creates an autoreleased <c>NSString</c>.</summary>
    public static nint NSString(string value)
    {
        // The UTF-8 buffer is freed once the call returns; the new string is
        // returned autoreleased.
        IntPtr marshaled = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            return Send(Class("NSString"), s_selStringWithUtf8, marshaled);
        }
        finally
        {
            Marshal.FreeCoTaskMem(marshaled);
        }
    }

    /// <summary>
    /// Returns null for a zero handle. Otherwise PtrToStringUTF8 copies the UTF8String bytes, so
    /// the managed result does not depend on the lifetime of the NSString's buffer.
    /// </summary>
    public static string? ToManagedString(nint nsString)
    {
        if (nsString == nint.Zero)
        {
            return null;
        }

        nint bytes = Send(nsString, s_selUtf8String);
        return Marshal.PtrToStringUTF8(bytes);
    }

    /// <summary>
    /// Scope for an autorelease pool: <see cref="Push"/> pushes a pool and disposing
    /// the scope pops it.
    /// </summary>
    public readonly struct AutoreleasePool : IDisposable
    {
        private readonly nint _pool;

        private AutoreleasePool(nint pool) => _pool = pool;

        /// <summary>
        /// Pools nest, so scopes must be disposed in reverse order of pushing, which using blocks
        /// ensure; objects autoreleased inside are released at Dispose.
        /// </summary>
        public static AutoreleasePool Push() => new(objc_autoreleasePoolPush());

        public void Dispose() => objc_autoreleasePoolPop(_pool);
    }
}
