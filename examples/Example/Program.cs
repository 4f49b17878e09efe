/*
 * Builds a small demo movie on disk and drives the Imaging library over it. Main writes six 32x32
 * grayscale bitmaps (two sequences of three) into a temp folder and makes that folder the current
 * directory. It then defines three regions and two analysis settings that share one mean function.
 * The contexts are stored in the static PlaybackRecordSupport list before BeginAnalyis is called,
 * and results are then read back per sequence, image and context. Finally it renders an image,
 * round-trips a palette and a timing table through XML files, and prints the code and message of a
 * CameraException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Imaging;
using Imaging.Model;
using Imaging.Model.Analysis;
using Imaging.Model.Images;
using Imaging.Model.Regions;
using Imaging.Serialization.Imaging30;

// A tiny movie of two sequences of three 8-bit images analysed, rendered and timed through the library.
class Program
{
    // The mean of the pixels that a region covers.
    class MeanFunction : IAnalysisFunction
    {
        public string Name { get { return "Mean"; } }
        public AnalysisArgument[] Arguments { get { return AnalysisArgument.Common.EmptyList; } }
        /// <summary>
        /// Ignores args and hands out a fresh Mean on each call, so analysers never share running
        /// totals.
        /// </summary>
        public IAnalyser CreateAnalyser(params int[] args) { return new Mean(); }

        class Mean : AbstractAnalyser
        {
            double sum;
            int count;
            /// <summary>
            /// Resets the totals for each image; a mean has no use for the value range it is given.
            /// </summary>
            public override void NextImage(int minimumValue, int maximumValue) { sum = count = 0; }
            public override void PushPixel(int pixel) { sum += pixel; count++; }
            /// <summary>
            /// Divides the running total by the pixel count, e.g. pixels 10, 20 and 30 give 60 / 3
            /// = 20.
            /// </summary>
            public override double Result { get { return sum / count; } }
        }
    }

    static void WriteImage(string fileName, int brightness)
    {
        using (var bitmap = new Bitmap(32, 32, PixelFormat.Format8bppIndexed))
        {
            // Bitmap.Palette returns a copy, so the gray ramp filled in below only takes effect
            // once it is assigned back.
            ColorPalette palette = bitmap.Palette;
            for (int i = 0; i < 256; i++)
                palette.Entries[i] = Color.FromArgb(i, i, i);
            bitmap.Palette = palette;
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, 32, 32), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            // The row buffer is as wide as the stride; any bytes past the 32 pixels stay zero and
            // fill the padding.
            var row = new byte[data.Stride];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                    row[x] = (byte)(brightness + x + y);
                // Scan0 plus y * Stride is the start of row y in the locked bits.
                System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bitmap.UnlockBits(data);
            bitmap.Save(fileName, ImageFormat.Bmp);
        }
    }

    static AnalysisContext Analyse(string name, IImageCompositor compositor, bool normalize, IList<IRegionOfInterest> regions)
    {
        var settings = new AnalysisSettings(name);
        settings.Function = new MeanFunction();
        // Empty, matching the empty argument list that MeanFunction declares.
        settings.Arguments = new int[0];
        settings.Compositor = compositor;
        settings.NormalizeValues = normalize;
        settings.BaselineSampleCount = 1;
        settings.Enabled = true;
        Console.WriteLine("{0}: {1}", name, settings.Details);
        return settings.CreateAnalysisContext(regions);
    }

    static void Main()
    {
        string folder = Path.Combine(Path.GetTempPath(), "camera-example");
        Directory.CreateDirectory(folder);
        // Names pad sequence and image, e.g. 0001_02.bmp; brightness 40 * (image + 1) - 20 *
        // sequence gives 40, 80, 120 for sequence 0 and 20, 60, 100 for sequence 1.
        for (int sequence = 0; sequence < 2; sequence++)
            for (int image = 0; image < 3; image++)
                WriteImage(Path.Combine(folder, string.Format("{0:D4}_{1:D2}.bmp", sequence, image)), 40 * (image + 1) - 20 * sequence);
        // Relative names used below, such as gray.xml and timing.xml, resolve against this folder.
        Environment.CurrentDirectory = folder;
        Console.WriteLine("Movie: {0}", folder);

        var regions = new RegionOfInterestCollection();
        // A rectangle at (2, 2), 8 wide and 6 high, covers columns 2 to 9 and rows 2 to 7.
        regions.Add(new RectangularRegion(new Rectangle(2, 2, 8, 6)));
        regions.Add(new CircularRegion(new Point(20, 20), 5));
        regions.Add(new FreehandRegion(new[] { new Point(4, 20), new Point(14, 24), new Point(6, 30) }));
        foreach (IRegionOfInterest region in regions)
            Console.WriteLine("{0} valid: {1}", region.Name, region.IsValid);

        PlaybackRecordSupport.AnalysisContexts = new List<AnalysisContext> {
            Analyse("Single", new SingleImageCompositor(1), false, regions),
            Analyse("Ratio", new RatioImageCompositor(0, 1, 2, 1), true, regions) };
        PlaybackRecordSupport.BeginAnalyis();
        for (int sequence = 0; sequence < 2; sequence++)
            for (int image = 0; image < 3; image++)
                foreach (AnalysisContext context in PlaybackRecordSupport.AnalysisContexts)
                {
                    // A null result prints nothing; otherwise each value is formatted to three
                    // decimals.
                    double[] results = context.GetResults(sequence, image);
                    if (null != results)
                        Console.WriteLine("Sequence {0}, image {1}, {2}: {3}", sequence, image, context.SettingsName,
                            string.Join(", ", Array.ConvertAll(results, r => r.ToString("0.000"))));
                }

        new SingleImageCompositor(1).RenderImage(0, 1);
        Console.WriteLine("Rendered image 1");

        var gray = new Palette30("Gray", 2);
        gray.op_Subscript(1) = Color.White;
        Palette30.Support.Save("gray.xml", gray);
        Palette30 palette = Palette30.Support.Load("gray.xml");
        Console.WriteLine("Palette {0}: {1} colours, last {2}", palette.Name, palette.ColorCount, palette.op_Subscript(1));

        var timing = new Timing30(1, 3);
        for (int image = 0; image < 3; image++)
            timing.SetTimestamp(0, image, image * 40);
        Timing30.Support.Save("timing.xml", timing);
        Console.WriteLine("Timestamp of image 2: {0} ms", Timing30.Support.Load("timing.xml").GetTimestamp(0, 2));

        try
        {
            // Index 7 lies beyond the three images of a sequence; a CameraException raised here is
            // printed with its error code instead of ending Main.
            new SingleImageCompositor(7).RenderImage(0, 7);
        }
        catch (CameraException e)
        {
            Console.WriteLine("{0}: {1}", e.ErrorCode, e.Message);
        }
    }
}
