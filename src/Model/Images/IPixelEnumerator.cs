/*
 * Integer pixel enumerator that is bound to one row between left and right, and reports a minimum
 * and maximum value.
 */
using System;
using System.Collections.Generic;

namespace Imaging.Model.Images
{
    public interface IPixelEnumerator
        : IEnumerator<Int32>
    {
        void Bind(Int32 row, Int32 left, Int32 right);

        Int32 MinimumValue { get; }
        Int32 MaximumValue { get; }
    }
}
