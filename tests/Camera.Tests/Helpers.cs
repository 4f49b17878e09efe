/*
 * Test utilities that write bitmap files into fresh temporary folders and open them as movies
 * through Module1, plus a mean analysis function for the analysis tests. Parallel test runs are
 * turned off for the assembly because Module1 keeps its movie, caches and errors in static state
 * and OpenMovie changes the process's current directory.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Imaging.Model.Analysis;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Camera.Tests
{
    static unsafe class Helpers
    {
        // A text that the test hands to the module.
        public static sbyte* Ansi(string text)
        {
            return (sbyte*)Marshal.StringToHGlobalAnsi(text);
        }

        public static string NewFolder()
        {
            // A new GUID for each call gives each movie its own empty folder.
            string folder = Path.Combine(Path.GetTempPath(), "camera-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Writes a Windows bitmap file of pixel(x, y) values, y counted from the top.
        public static void WriteBitmap(string path, int width, int height, int depth, Func<int, int, int> pixel)
        {
            // Rows are padded to a multiple of 4 bytes: width 8 gives 8 bytes at depth 8 and 16 at
            // depth 16, and width 5 at depth 8 gives 8. Only 8-bit files carry a palette, of 256
            // entries.
            int pitch = (width * depth / 8 + 3) & ~3, colors = 8 == depth ? 256 : 0;
            using (BinaryWriter w = new BinaryWriter(System.IO.File.Create(path)))
            {
                // Pixel data starts after the 14-byte file header, the 40-byte info header and the
                // palette: at 1078 for depth 8 and 54 for depth 16.
                int offset = 54 + colors * 4;
                w.Write((byte)'B'); w.Write((byte)'M'); w.Write(offset + pitch * height); w.Write(0); w.Write(offset);
                w.Write(40); w.Write(width); w.Write(height); w.Write((short)1); w.Write((short)depth);
                w.Write(0); w.Write(pitch * height); w.Write(0); w.Write(0); w.Write(colors); w.Write(0);
                for (int i = 0; i < colors; i++)
                    w.Write(i * 0x010101);
                // Rows are written bottom first, as a positive height requires, so pixel's y
                // counts from the top.
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                        if (8 == depth) w.Write((byte)pixel(x, y)); else w.Write((ushort)pixel(x, y));
                    for (int x = width * depth / 8; x < pitch; x++)
                        w.Write((byte)0);
                }
            }
        }

        // A movie of 8-bit (or 16-bit) images named as GetImageName names them; image i of
        // sequence s holds (s + 1) * (i + 1) * 10 + x everywhere. Opened through Module1.OpenMovie.
        public static string OpenMovie(int sequences, int images, int depth = 8)
        {
            string folder = NewFolder();
            for (int s = 0; s < sequences; s++)
                for (int i = 0; i < images; i++)
                    WriteBitmap(Path.Combine(folder, string.Format("{0:D4}_{1:D2}.bmp", s, i)), 8, 4, depth,
                        (x, y) => (s + 1) * (i + 1) * 10 + x);
            Assert.Equal(1, Module1.OpenMovie(Ansi(folder)));
            return folder;
        }
    }

    // The mean of the pixels: the analysis function that the program's caller hands in.
    class MeanFunction : IAnalysisFunction
    {
        public string Name { get { return "Mean"; } }

        public AnalysisArgument[] Arguments { get { return AnalysisArgument.Common.PercentilList; } }

        public IAnalyser CreateAnalyser(params int[] args)
        {
            // The arguments are ignored; every analyser is a plain Mean.
            return new Mean();
        }

        public class Mean : AbstractAnalyser
        {
            private double sum;
            private int count;

            public override void NextImage(int minimumValue, int maximumValue)
            {
                base.NextImage(minimumValue, maximumValue);
                // Each image starts with an empty sum, so Result before any pixel is 0 / 0, which
                // is NaN.
                sum = count = 0;
            }

            public override void PushPixel(int pixel)
            {
                sum += pixel;
                count++;
            }

            public override double Result { get { return sum / count; } }
        }
    }
}
