/*
 * The other half of ObjC: typed objc_msgSend calls. Each overload casts the cached entry point to
 * the function pointer shape of the method it calls; struct returns go through
 * s_msgSendStructReturn.
 */
namespace ObsaNo.Media.Backends.Apple;

internal static unsafe partial class ObjC
{
    /// <summary>
    /// objc_msgSend has no fixed signature, so each overload casts the entry point to the exact
    /// argument and return types; the platform calling convention then places every argument in the
    /// right register or stack slot.
    /// </summary>
    public static nint Send(nint receiver, nint selector) =>
        ((delegate* unmanaged<nint, nint, nint>)s_msgSend)(receiver, selector);

    public static nint Send(nint receiver, nint selector, nint arg) =>
        ((delegate* unmanaged<nint, nint, nint, nint>)s_msgSend)(receiver, selector, arg);

    public static nint Send(nint receiver, nint selector, nint arg1, nint arg2) =>
        ((delegate* unmanaged<nint, nint, nint, nint, nint>)s_msgSend)(receiver, selector, arg1, arg2);

    /// <summary>
    /// Declaring the argument as double makes it travel as a floating-point value; passing it
    /// through an nint slot would put it in the wrong register.
    /// </summary>
    public static nint Send(nint receiver, nint selector, double arg) =>
        ((delegate* unmanaged<nint, nint, double, nint>)s_msgSend)(receiver, selector, arg);

    /// <summary>
    /// The first time is passed by value and the second by its address.
    /// </summary>
    public static nint Send(nint receiver, nint selector, CMTime arg1, CMTime* arg2) =>
        ((delegate* unmanaged<nint, nint, CMTime, CMTime*, nint>)s_msgSend)(receiver, selector, arg1, arg2);

    /// <summary>
    /// A Boolean crosses as a single byte holding 1 or 0, because a managed bool has no fixed
    /// native size in a function pointer signature.
    /// </summary>
    public static nint SendWithBool(nint receiver, nint selector, bool arg) =>
        ((delegate* unmanaged<nint, nint, byte, nint>)s_msgSend)(receiver, selector, arg ? (byte)1 : (byte)0);

    public static nint SendUInt32(nint receiver, nint selector, uint arg) =>
        ((delegate* unmanaged<nint, nint, uint, nint>)s_msgSend)(receiver, selector, arg);

    /// <summary>
    /// The result is read as a 64-bit integer, because an nint-typed pointer would give a different
    /// width on some platforms.
    /// </summary>
    public static long SendInt64(nint receiver, nint selector) =>
        ((delegate* unmanaged<nint, nint, long>)s_msgSend)(receiver, selector);

    /// <summary>
    /// The native byte result counts as true when it is nonzero, so any nonzero value maps to true.
    /// </summary>
    public static bool SendBool(nint receiver, nint selector, CMTime arg) =>
        ((delegate* unmanaged<nint, nint, CMTime, byte>)s_msgSend)(receiver, selector, arg) != 0;

    public static void SendVoid(nint receiver, nint selector) =>
        ((delegate* unmanaged<nint, nint, void>)s_msgSend)(receiver, selector);

    public static void SendVoid(nint receiver, nint selector, nint arg) =>
        ((delegate* unmanaged<nint, nint, nint, void>)s_msgSend)(receiver, selector, arg);

    public static void SendVoid(nint receiver, nint selector, nint arg1, nint arg2) =>
        ((delegate* unmanaged<nint, nint, nint, nint, void>)s_msgSend)(receiver, selector, arg1, arg2);

    /// <summary>
    /// The argument is passed as a 64-bit integer, so its width is the same on every platform.
    /// </summary>
    public static void SendVoid(nint receiver, nint selector, long arg) =>
        ((delegate* unmanaged<nint, nint, long, void>)s_msgSend)(receiver, selector, arg);

    public static void SendVoid(nint receiver, nint selector, bool arg) =>
        ((delegate* unmanaged<nint, nint, byte, void>)s_msgSend)(receiver, selector, arg ? (byte)1 : (byte)0);

    /// <summary>
    /// A float argument is declared as float, not double, so it keeps single precision as the
    /// method expects.
    /// </summary>
    public static void SendVoid(nint receiver, nint selector, float arg) =>
        ((delegate* unmanaged<nint, nint, float, void>)s_msgSend)(receiver, selector, arg);

    /// <summary>
    /// Each of the three time structs is passed by value, in order: the target time, then the
    /// tolerance before, then the tolerance after.
    /// </summary>
    public static void SendVoid(nint receiver, nint selector, CMTime time, CMTime toleranceBefore, CMTime toleranceAfter) =>
        ((delegate* unmanaged<nint, nint, CMTime, CMTime, CMTime, void>)s_msgSend)(receiver, selector, time, toleranceBefore, toleranceAfter);

    /// <summary>
    /// CMTime comes back by value as a struct, which some calling conventions return through
    /// memory; that is why these calls use the struct-return entry point.
    /// </summary>
    public static CMTime SendCMTime(nint receiver, nint selector) =>
        ((delegate* unmanaged<nint, nint, CMTime>)s_msgSendStructReturn)(receiver, selector);

    public static CMTime SendCMTime(nint receiver, nint selector, double arg) =>
        ((delegate* unmanaged<nint, nint, double, CMTime>)s_msgSendStructReturn)(receiver, selector, arg);

    /// <summary>
    /// CMTimeRange is a larger struct, so it also takes the struct-return entry point.
    /// </summary>
    public static CMTimeRange SendCMTimeRange(nint receiver, nint selector) =>
        ((delegate* unmanaged<nint, nint, CMTimeRange>)s_msgSendStructReturn)(receiver, selector);
}
