/*
 * Returns an integer timestamp for an image, given its sequence and index.
 */
using System;

using TIDA.Serialization.Xml;

namespace Imaging.Model
{
    public interface ITiming
    {
        Int32 GetTimestamp(Int32 sequence, Int32 index);
    }
}
