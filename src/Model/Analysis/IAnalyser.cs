/*
 * Declares an analyser that is told each image's value range before its pixels arrive, and yields
 * a Double.
 */
using System;

namespace Imaging.Model.Analysis
{
    public interface IAnalyser
    {
        void NextImage(Int32 minimumValue, Int32 maximumValue);
        void PushPixel(Int32 pixel);

        Double Result { get; }
    }
}
