/*
 * Native-layout pair of double width and height for Apple interop.
 */
using System.Runtime.InteropServices;

namespace ObsaNo.Media.Backends.Apple;

[StructLayout(LayoutKind.Sequential)]
internal struct CGSize
{
    public double Width;
    public double Height;
}
