/*
 * A named palette that exposes its color count and returns each color by reference, so callers can
 * change it in place.
 */
using System;

using System.Drawing;

using TIDA.Serialization.Xml;

namespace Imaging.Model
{
    public interface IPalette
    {
        String Name { get; }
        Int32 ColorCount { get; }

        ref Color op_Subscript(Int32 index);
    }
}
