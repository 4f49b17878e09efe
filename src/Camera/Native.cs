using System;
using System.Runtime.InteropServices;

// The native types of the module (src/Camera/Module1.cs). Their layouts are the byte offsets
// that Module1 reads and writes; pointers in them are 32-bit, as on 32-bit Windows.

namespace Data
{
    // A device independent bitmap: +4 a BITMAPINFOHEADER, +44 a palette of up to 4096 RGBQUADs,
    // +16428 the address of the bits.
    [StructLayout(LayoutKind.Explicit, Size = 16432)]
    internal unsafe struct Bitmap
    {
        /// <summary>
        /// The same field as biWidth of the info header at +4.
        /// </summary>
        [FieldOffset(8)]
        public int mWidth;

        /// <summary>
        /// The same field as biHeight of the info header at +4.
        /// </summary>
        [FieldOffset(12)]
        public int mHeight;

        /// <summary>
        /// A copy of a Bitmap carries the same bits address, so its rows stay valid only while the
        /// original bits are not freed.
        /// </summary>
        public byte* GetRow(int row)
        {
            fixed (Bitmap* self = &this)
                return (byte*)Module1.GetLine(self, row);
        }
    }
}

// +4 the Win32 handle.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct File
{
    internal static class AccessMode
    {
        public enum Enum : uint
        {
            /// <summary>
            /// Win32 GENERIC_READ and GENERIC_WRITE, as passed to FileOpen.
            /// </summary>
            Read = 0x80000000,
            Write = 0x40000000
        }
    }

    internal static class ShareMode
    {
        public enum Enum : uint
        {
            None = 0,
            /// <summary>
            /// Win32 FILE_SHARE_READ: other readers may open the file at the same time.
            /// </summary>
            Read = 0x1
        }
    }
}

// +0 sequences recorded, +4 images per sequence, +8 room in sequences, +12 the timestamps,
// +16 their rows, +20 start tick, +24 timer handle.
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct Timing
{
}

// +0 the bitmaps of the sequence's images, +4 their count, +8 the sequence (-1: none).
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct SequenceBuffer
{
}

// +0 sequence, +4 image, +8 timestamp, +12 number in the movie, +16 samples filled,
// +20 samples, +24 room.
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct SampleEventArgsIntern
{
}

internal class SampleEventArgs : EventArgs
{
    /// <summary>
    /// Pack 4 puts Value at offset 4 and makes a sample 12 bytes, the stride AddSample steps by.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Sample
    {
        public int Index;
        public double Value;
    }
}

// +4 the error, +8 the system error code.
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct RuntimeError
{
}

// +0 its BitmapRenderer.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct RenderContext
{
}

internal struct BitmapRenderer
{
}

// +0 its text.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct StringConvA
{
}

/// <summary>
/// A Win32 FILETIME split into its two 32-bit halves, low half first.
/// </summary>
internal struct _FILETIME
{
    public uint dwLowDateTime;
    public uint dwHighDateTime;
}

// Win32 types that only the declarations use.
internal struct HDC__ { }
internal struct HBITMAP__ { }
internal struct HWND__ { }
internal struct HBRUSH__ { }
internal struct HINSTANCE__ { }
internal struct HRSRC__ { }
internal struct tagBITMAPINFO { }
internal struct tagBITMAPINFOHEADER { }
internal struct tagPOINT { }
internal struct tagRECT { }
internal struct _MEMORYSTATUS { }
internal struct _ITEMIDLIST { }
internal struct IMalloc { }
internal struct _SHFILEINFOA { }
internal struct _browseinfoA { }
internal struct _OVERLAPPED { }
internal struct _SECURITY_ATTRIBUTES { }
internal struct _WIN32_FIND_DATAA { }
internal struct tm { }
