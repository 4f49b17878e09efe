/*
 * Contract for rendering an image of a sequence or enumerating its pixels, plus a caption and a
 * test of which image numbers a compositor covers.
 */
using System;
using System.Runtime.InteropServices;

namespace Imaging.Model.Images
{
    public interface IImageCompositor
    {
        void RenderImage(Int32 sequence, Int32 image);
        IPixelEnumerator CreatePixelEnumerator(Int32 sequence, Int32 image);

        String Caption { get; }

        [return: MarshalAs(UnmanagedType.U1)]
        Boolean ContainsImage(Int32 image);
    }
}
