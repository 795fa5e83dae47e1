/*
 * Mirrors native encoder types for interop: fixed-size struct layouts, an output-format enum with
 * ADIF as 0 and ADTS as 1, a pointer-and-size packet, and native string entry points.
 */
using System.Runtime.InteropServices;

#pragma warning disable CS0649, CS8981 // filled and named as on the native side

// The native types as this assembly sees them; native/AACEncoder.cpp asserts their sizes.
namespace Encoder
{
  [StructLayout(LayoutKind.Sequential, Size = 144)]
  internal struct AACEncoder
  {
    internal enum OutputFormats : int
    {
      ADIF = 0,

      ADTS = 1
    }
  }
}

namespace Network
{
  internal unsafe struct RawPacket
  {
    public byte* Data;
    public uint Size;
  }
}

namespace std
{
  /// <summary>
  /// With no fields, Size makes this a 32-byte block that only reserves storage for the pointers
  /// passed to the calls below.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 32)]
  internal unsafe struct basic_string
  {
    [DllImport("AACEncoder")]
    internal static extern sbyte* StringText(basic_string* text);

    [DllImport("AACEncoder")]
    internal static extern void StringDestroy(basic_string* text);
  }
}
